using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cydatra.App.Ui
{
    // The main window's section history: a stack of section ids ("settings", "bypass", ...), the
    // first one opened at the bottom. Entering a section pushes it; Back pops the current one and
    // names the section to reopen. A section opened from the side menu starts a new history:
    // ArmRoot arms that, the next Enter replaces the whole stack, and Disarm drops an arm that was
    // not used (the open failed or finished without entering a section).
    internal sealed class SectionNav
    {
        private readonly List<string> _stack = new List<string>();
        private readonly ReadOnlyCollection<string> _view;
        private bool _rootArmed;

        public SectionNav()
        {
            _view = _stack.AsReadOnly();
        }

        /// <summary>The open sections, the first opened first; empty on the main screen.</summary>
        public IList<string> Sections
        {
            get { return _view; }
        }

        /// <summary>The section on screen, or null on the main screen.</summary>
        public string Current
        {
            get { return _stack.Count == 0 ? null : _stack[_stack.Count - 1]; }
        }

        /// <summary>The next Enter starts a new history instead of stacking on the current one.</summary>
        public void ArmRoot()
        {
            _rootArmed = true;
        }

        public void Disarm()
        {
            _rootArmed = false;
        }

        /// <summary>
        /// Records that the section <paramref name="id"/> opens. False when it is already the one on
        /// screen (nothing to open). A section that is deeper in the history is returned to: the
        /// sections above it are dropped, so the history never loops.
        /// </summary>
        public bool Enter(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // Every Enter uses up the arm, including one that returns false, so the arm cannot
            // carry over to a later, unrelated Enter.
            bool root = _rootArmed;
            _rootArmed = false;
            // This is checked before the root reset, so choosing the section already on screen
            // from the menu keeps its history.
            if (string.Equals(Current, id, StringComparison.Ordinal)) return false;
            if (root)
            {
                _stack.Clear();
                _stack.Add(id);
                return true;
            }
            int existing = _stack.IndexOf(id);
            // Returning to a section cuts everything above it. Example: Enter("settings") on
            // [settings, bypass, x] leaves [settings].
            if (existing >= 0) _stack.RemoveRange(existing + 1, _stack.Count - existing - 1);
            else _stack.Add(id);
            return true;
        }

        /// <summary>Leaves the current section; returns the one to reopen, or null for the main screen.</summary>
        public string Back()
        {
            _rootArmed = false;
            // On the main screen Back changes nothing and returns null.
            if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
            return Current;
        }

        /// <summary>Back to the main screen: the history is cleared.</summary>
        public void Reset()
        {
            _stack.Clear();
            _rootArmed = false;
        }
    }
}
