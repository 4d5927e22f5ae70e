// Stand-in for the game's own classes that the adapter and the RoleplayNPCs stand-in touch: no world, no drawing.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class Localization
{
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();
    private string language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage()
    {
        return language;
    }

    public void SetLanguage(string language)
    {
        this.language = language;
    }

    public void AddWord(string key, string text)
    {
        words[key] = text;
    }

    // "$key" reads back the registered word, as the game's item texts do.
    public string Localize(string text)
    {
        return text.StartsWith("$") && words.TryGetValue(text.Substring(1), out string word) ? word : text;
    }
}

public class InventoryGui : MonoBehaviour
{
    public Container m_currentContainer;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null) m_containerName.text = m_currentContainer.m_name;
    }
}

public class Container : MonoBehaviour
{
    public string m_name;
}

public class Player : MonoBehaviour
{
}

public sealed class MessageHud
{
    public static MessageHud instance { get; } = new MessageHud();

    public string LastMessage { get; private set; }

    public void ShowMessage(string text)
    {
        LastMessage = text;
    }
}
