/*
 * Defines the saved note and the whole saved model as plain classes for JavaScriptSerializer.
 * Position and size are written as x, y, w and h through properties, while ScriptIgnore hides the
 * Left, Top, Width and Height fields.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
namespace DraroBex {
    public class Note {
        /// <summary>
        /// Each new Note gets a fresh 32-hex-digit id; loading a file sets the stored id instead.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N"), text = "", color = "#fff59d", alarm = "";
        [ScriptIgnore] public int Left = 120, Top = 120, Width = 240, Height = 240;
        public int FontSize = 11;
        /* notes.json では x, y, w, h（前の版と同じ名前） */
        public int x { get { return Left; } set { Left = value; } }
        public int y { get { return Top; } set { Top = value; } }
        public int w { get { return Width; } set { Width = value; } }
        public int h { get { return Height; } set { Height = value; } }
        public bool topmost = false;
    }
    /// <summary>
    /// trash keeps removed notes, which lets the tray menu restore them.
    /// </summary>
    public class Data { public List<Note> notes = new List<Note>(), trash = new List<Note>(); }
}
