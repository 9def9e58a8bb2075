// Stand-in for the game's own assembly: the HUD and the screens that take the keyboard or the
// cursor (MessageHud, Menu, InventoryGui, Console, Chat, TextInput, Minimap), the cursor and
// button wrappers (ZCursor, ZInput), and the Hoverable / Interactable contracts.
//
// Every screen is closed until a test opens it through a stand-in-only setter; the player, the
// player controller and the camera read these screens each frame exactly as the game does, so a
// test that opens one sees input and the cursor change the way a player would.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Something the crosshair can rest on and name.</summary>
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

/// <summary>Something the use key acts on.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>
/// The on-screen messages. Each shown message is kept in m_shown (stand-in only) so a test can
/// read what the player was told, and is drawn for a few seconds like the game's HUD.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    /// <summary>One message as it reached the HUD (stand-in only).</summary>
    public struct Shown
    {
        public MessageType Type;
        public string Text;
        public int Amount;
        public Sprite Icon;
        public float Time;
    }

    // How long a message stays on screen.
    private const float ShowSeconds = 4f;

    public static MessageHud instance { get; private set; }

    /// <summary>Stand-in only: every message shown, oldest first, already localized.</summary>
    public readonly List<Shown> m_shown = new List<Shown>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text ?? string.Empty);
        m_shown.Add(new Shown { Type = type, Text = shown, Amount = amount, Icon = icon, Time = UnityEngine.Time.time });
    }

    // The centre line shows the newest recent message; the top-left column lists the recent ones.
    private void OnGUI()
    {
        float now = UnityEngine.Time.time;
        float y = 10f;
        bool centreDrawn = false;
        for (int i = m_shown.Count - 1; i >= 0; i--)
        {
            Shown s = m_shown[i];
            if (now - s.Time > ShowSeconds)
            {
                break;
            }
            string text = s.Amount > 1 ? s.Text + " x" + s.Amount : s.Text;
            if (s.Type == MessageType.Center)
            {
                if (!centreDrawn)
                {
                    GUI.Label(new Rect(Screen.width * 0.5f - 300f, Screen.height * 0.5f - 120f, 600f, 30f), text);
                    centreDrawn = true;
                }
            }
            else
            {
                GUI.Label(new Rect(10f, y, 600f, 24f), text);
                y += 24f;
            }
        }
    }
}

/// <summary>The pause menu. Only whether it is open matters to the plug-in.</summary>
public class Menu
{
    private static bool s_visible;

    public static bool IsVisible()
    {
        return s_visible;
    }

    /// <summary>Stand-in only: opens or closes the menu.</summary>
    public static void SetVisible(bool visible)
    {
        s_visible = visible;
    }
}

/// <summary>
/// The developer console. It sits in the global namespace like the game's, so inside the plug-in
/// the name Console means this class rather than System.Console.
/// </summary>
public class Console
{
    private static bool s_visible;

    public static bool IsVisible()
    {
        return s_visible;
    }

    /// <summary>Stand-in only: opens or closes the console.</summary>
    public static void SetVisible(bool visible)
    {
        s_visible = visible;
    }
}

/// <summary>The text-entry popup (signs, names).</summary>
public class TextInput
{
    private static bool s_visible;

    public static bool IsVisible()
    {
        return s_visible;
    }

    /// <summary>Stand-in only: opens or closes the popup.</summary>
    public static void SetVisible(bool visible)
    {
        s_visible = visible;
    }
}

/// <summary>The full-screen map.</summary>
public class Minimap
{
    private static bool s_open;

    public static bool IsOpen()
    {
        return s_open;
    }

    /// <summary>Stand-in only: opens or closes the big map.</summary>
    public static void SetOpen(bool open)
    {
        s_open = open;
    }
}

/// <summary>The chat box; while it has focus the keyboard types into it.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }

    private bool m_focus;

    /// <summary>Stand-in only: every line added to the chat, oldest first.</summary>
    public readonly List<string> m_lines = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus()
    {
        return m_focus;
    }

    public void AddString(string text)
    {
        m_lines.Add(Localization.instance.Localize(text ?? string.Empty));
    }
}

/// <summary>
/// The inventory screen. Opening a container shows it next to the player's own inventory; the
/// screen closes by itself when the container goes away or the player walks off from it.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    // Beyond this distance from the open container the screen closes, as walking away does.
    private const float MaxContainerDistance = 5f;

    public static InventoryGui instance { get; private set; }

    private bool m_visible;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    /// <summary>Stand-in only: the container open on the screen, or null.</summary>
    public Container GetCurrentContainer()
    {
        return m_currentContainer;
    }

    private void Update()
    {
        if (!m_visible || ReferenceEquals(m_currentContainer, null))
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null
            || Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > MaxContainerDistance)
        {
            Hide();
        }
    }
}

/// <summary>The game's wrapper round the engine cursor.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static void Show()
    {
        Cursor.visible = true;
    }

    public static void Hide()
    {
        Cursor.visible = false;
    }
}

/// <summary>
/// Named buttons ("Forward", "Jump", "Use", "Attack", ...). The stand-in has no key bindings: a
/// test presses and releases buttons by name with SetButton. A change takes effect from the next
/// frame StandIn.Frames runs, and GetButtonDown / GetButtonUp are true during that one frame.
/// The readers are patch targets, so they are kept out of line.
/// </summary>
public static class ZInput
{
    private sealed class Button
    {
        public bool m_held;
        public int m_downFrame = -1;
        public int m_upFrame = -1;
    }

    private static readonly Dictionary<string, Button> s_buttons =
        new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        Button b;
        return name != null && s_buttons.TryGetValue(name, out b) && b.m_held && Time.frameCount >= b.m_downFrame;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        Button b;
        return name != null && s_buttons.TryGetValue(name, out b) && b.m_held && b.m_downFrame == Time.frameCount;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        Button b;
        return name != null && s_buttons.TryGetValue(name, out b) && !b.m_held && b.m_upFrame == Time.frameCount;
    }

    /// <summary>Stand-in only: presses (true) or releases (false) a button from the next frame on.</summary>
    public static void SetButton(string name, bool pressed)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        Button b;
        if (!s_buttons.TryGetValue(name, out b))
        {
            b = new Button();
            s_buttons[name] = b;
        }
        if (b.m_held == pressed)
        {
            return;
        }
        b.m_held = pressed;
        // Frames.Step advances frameCount before running behaviours, so "next frame" is +1.
        if (pressed)
        {
            b.m_downFrame = Time.frameCount + 1;
        }
        else
        {
            b.m_upFrame = Time.frameCount + 1;
        }
    }

    /// <summary>Stand-in only: releases every button at once, without up events.</summary>
    public static void ResetButtons()
    {
        s_buttons.Clear();
    }
}
