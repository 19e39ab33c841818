// Stand-in for the engine's platform services: application, system info, input, screen, layers and resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Application
    {
        // True on a dedicated server; the host sets it.
        public static bool isBatchMode { get; set; }
        public static string productName { get; set; } = "Valheim";
        public static string persistentDataPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productName);
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
    }

    public static class SystemInfo
    {
        // Null on a dedicated server; the host sets a real device for a player's game.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_held = new HashSet<KeyCode>();
        // The host presses a key: it is down during the next frame, then released.
        public static void Press(KeyCode key) { s_pressed.Add(key); }
        internal static void BeginFrame()
        {
            s_held.ExceptWith(s_down);
            s_down.Clear(); s_down.UnionWith(s_pressed); s_held.UnionWith(s_pressed); s_pressed.Clear();
        }
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public struct LayerMask
    {
        // The engine's built-in layers, then the project's own layers that the callers ask for by name.
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "piece_nonsolid" };
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int v) => new LayerMask { m_Mask = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Find(type, true).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
