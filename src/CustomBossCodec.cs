/*
 * Converts custom boss specs to a pipe-separated text line and back, and accepts four format
 * versions with 8, 10, 12 and 13 fields. Text fields are URI-escaped so separators inside names
 * cannot split fields, and numbers use invariant culture with round-trip formatting. Copy clones a
 * spec through a write-then-read round trip. ReadLibrary parses a semicolon-separated list of
 * specs.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
namespace ValheimCheatMenu{
internal static class CustomBossCodec{
 /// <summary>
 /// Always writes version 4 and throws if Valid fails. Rewards are joined with "/" and each
 /// reward's fields with ",".
 /// </summary>
 internal static string Write(CustomBossSpec s){if(s==null||!s.Valid())throw new InvalidOperationException("Некорректные настройки босса.");return "4|"+s.Id+"|"+Uri.EscapeDataString(s.Name)+"|"+Uri.EscapeDataString(s.Prefab)+"|"+string.Join("|",new[]{s.Health,s.Damage,s.Speed,s.Size}.Select(n=>n.ToString("R",CultureInfo.InvariantCulture)))+"|"+(s.KeepBaseDrops?"1":"0")+"|"+string.Join("/",s.Rewards.Select(r=>Uri.EscapeDataString(r.Prefab)+","+r.Amount.ToString(CultureInfo.InvariantCulture)+","+r.Chance.ToString("R",CultureInfo.InvariantCulture)))+"|"+BossBattleCodec.Write(s)+"|"+BossAbilitySpec.Write(s.Abilities);}
 /// <summary>
 /// The nested ifs return null only when the field count fits none of the version pairs. Version 1
 /// lacks drop fields, 3 and 4 add battle fields, and 4 adds abilities. A ninth reward, a flag
 /// other than 0 or 1, a parse error or a failed Valid each yield null.
 /// </summary>
 internal static CustomBossSpec Read(string text){if(string.IsNullOrEmpty(text)||text.Length>20000)return null;try{var p=text.Split('|');if(p.Length!=8||p[0]!="1")if(p.Length!=10||p[0]!="2")if(p.Length!=12||p[0]!="3")if(p.Length!=13||p[0]!="4")return null;var s=new CustomBossSpec{Id=p[1],Name=Uri.UnescapeDataString(p[2]),Prefab=Uri.UnescapeDataString(p[3]),Health=float.Parse(p[4],CultureInfo.InvariantCulture),Damage=float.Parse(p[5],CultureInfo.InvariantCulture),Speed=float.Parse(p[6],CultureInfo.InvariantCulture),Size=float.Parse(p[7],CultureInfo.InvariantCulture)};if(p[0]!="1"){if(p[8]!="0"&&p[8]!="1")return null;s.KeepBaseDrops=p[8]=="1";if(p[9].Length>0)foreach(var item in p[9].Split('/')){var x=item.Split(',');if(x.Length!=3||s.Rewards.Count==8)return null;s.Rewards.Add(new CustomBossReward{Prefab=Uri.UnescapeDataString(x[0]),Amount=int.Parse(x[1],CultureInfo.InvariantCulture),Chance=float.Parse(x[2],CultureInfo.InvariantCulture)});}}if((p[0]=="3"||p[0]=="4")&&!BossBattleCodec.Read(s,p[10],p[11]))return null;if(p[0]=="4")s.Abilities=BossAbilitySpec.Read(p[12]);return s.Valid()?s:null;}catch(Exception x)when(x is FormatException||x is OverflowException||x is UriFormatException){return null;}}
 internal static CustomBossSpec Copy(CustomBossSpec s){return Read(Write(s));}
 /// <summary>
 /// Unreadable entries are skipped, and a duplicate Id keeps the first. Reading stops at 30 specs,
 /// and input over 600000 characters gives an empty list.
 /// </summary>
 internal static List<CustomBossSpec> ReadLibrary(string text){var r=new List<CustomBossSpec>();if(string.IsNullOrEmpty(text)||text.Length>600000)return r;foreach(var v in text.Split(';')){var s=Read(v);if(s!=null&&!r.Any(p=>p.Id==s.Id))r.Add(s);if(r.Count==30)break;}return r;}
}
}
