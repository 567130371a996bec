/*
 * Holds the code of a committed location choice, set once by the constructor, plus a mutable model
 * grouping a picker's catalog, choice, pings, auto code and request flag.
 */
using System;
using System.Windows.Forms;
using Cydatra.Core;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>Raised when the user commits a server choice.</summary>
    public sealed class LocationChosenEventArgs : EventArgs
    {
        public LocationChosenEventArgs(string code)
        {
            Code = code;
        }
        public string Code { get; private set; }
    }

    internal sealed class LocationPickerModel
    {
        /// <summary>
        /// Starts as the empty catalog, not null.
        /// </summary>
        public LocationsCatalog Catalog = LocationsCatalog.Empty;
        public string Choice;
        public PingRound Pings;
        public string AutoNowCode;
        public bool CanRequest;
    }
}
