using System;
using System.Collections.Generic;
namespace DraroBex {
    public class Note {
        /// <summary>
        /// Each note gets a fresh 32-character hex id without dashes. Restore from the trash looks
        /// notes up by this id.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N"), text = "", color = "#fff59d", alarm = "";
        public int Left = 120, Top = 120, Width = 240, Height = 240, FontSize = 11;
        public bool topmost = false;
    }
    /// <summary>
    /// Trashed notes are kept here in full so they can be restored.
    /// </summary>
    public class Data { public List<Note> notes = new List<Note>(), trash = new List<Note>(); }
}
