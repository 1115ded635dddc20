/*
 * Five named integer modes, numbered zero through four in order.
 */
namespace ValheimCheatMenu
{
internal enum AiOrder
{
    Normal = 0,
    Peaceful = 1,
    Follow = 2,
    Hold = 3,
    Attack = 4
}
}
