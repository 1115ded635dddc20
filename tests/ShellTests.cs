using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValheimCheatMenu.Tests;

[Collection("Host")]
public class ShellTests
{
    private static object Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

    [Fact]
    public void MenuOpensOnTheShortcutDrawsEveryPageAndEscapeRestoresTheCursor()
    {
        var s = new Host.HostSession();
        Assert.DoesNotContain("МЕНЮ ИНСТРУМЕНТОВ", s.Run("screen"));

        s.Run("key F6");
        Assert.Contains("МЕНЮ ИНСТРУМЕНТОВ", s.Run("screen"));
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

        var pages = ((IList)Field(s.Plugin, "_shellPages")).Cast<object>().ToList();
        Assert.Equal(18, pages.Count);
        for (int i = 0; i < pages.Count; i++)
        {
            string title = (string)pages[i].GetType().GetField("Title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pages[i]);
            Assert.Equal("", s.Run("click " + title + " 1"));
            s.Run("frames 2");
            Assert.Equal(i, (int)Field(s.Plugin, "_shellPage"));
            Assert.Equal(pages[i].GetType().GetField("LegacyTab", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pages[i]), Field(s.Plugin, "_activeTab"));
            Assert.True(s.Run("screen").Split('\n').Length > pages.Count + 6, title + " drew nothing");
        }

        s.Run("key esc");
        Assert.DoesNotContain("МЕНЮ ИНСТРУМЕНТОВ", s.Run("screen"));
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        s.Run("key F6");
        Assert.Contains("МЕНЮ ИНСТРУМЕНТОВ", s.Run("screen"));
    }

    [Fact]
    public void LanguageSettingSwitchesFixedTextsAndLeavesOtherTextsAsTheyAre()
    {
        var s = new Host.HostSession();
        s.Run("key F6");
        Assert.False(MenuLanguage.English);
        Assert.Equal("Сначала войди в мир", MenuLanguage.Text("Сначала войди в мир"));

        string file = System.IO.Path.Combine(s.WorkDir, "config", "com.valheimcheatmenu.local.cfg");
        System.IO.File.WriteAllText(file, System.IO.File.ReadAllText(file).Replace("InterfaceLanguage = Русский", "InterfaceLanguage = English"));
        s = s.Restart();
        s.Run("key F6");
        Assert.True(MenuLanguage.English);
        Assert.Contains("TOOLS MENU", s.Run("screen"));
        Assert.Equal("Enter a world first", MenuLanguage.Text("Сначала войди в мир"));
        Assert.Equal("Добро пожаловать", MenuLanguage.Text("Добро пожаловать"));
        Assert.Equal("Выделено объектов: 3", MenuLanguage.Text("Выделено объектов: 3"));
        Assert.Null(MenuLanguage.Text((string)null));
        GUIContent star = MenuLanguage.Text(new GUIContent("", "Добавить в избранное"));
        Assert.Equal(("", "Add to favourites"), (star.text, star.tooltip));
    }
}
