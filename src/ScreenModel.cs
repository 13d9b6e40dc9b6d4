/*
 * Declares the setup screens' kinds, the callbacks a screen uses to reach its window, a mutable
 * per-screen state record and a clickable region with its action.
 */
using System;
using System.Drawing;

namespace BipFlowSetup
{
    internal enum ScreenKind { Welcome, Installing, Done, Same, Blocked, Error }

    // O que a tela pede à janela.
    internal interface IHost
    {
        /// <summary>
        /// SetupForm answers this by restarting its animation timer and repainting.
        /// </summary>
        void Changed();
        void CloseWindow();
        /// <summary>
        /// Null when the user cancels.
        /// </summary>
        string PickFolder(string startIn);
        void Launch(string folder);
    }

    internal sealed class ScreenModel
    {
        public ScreenKind Kind;
        public bool Update, Reinstall;
        public Case Block;
        public string Installed, LicenseUntil;
        public int Code;
        public double ShownAt;
    }

    internal sealed class Hit
    {
        public string Id;
        public RectangleF Rect;
        public Action Click;
        public bool Hand = true;
    }
}
