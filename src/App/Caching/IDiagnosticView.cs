/*
 * View contract with write-only Summary and ClearButtonVisible, a keyed LoadItem reporting a bool
 * through its callback, plus Bind, Reset, Update and Show.
 */
using System;

namespace App.Caching
{
    internal interface IDiagnosticView
    {
        string Summary { set; }
        bool ClearButtonVisible { set; }

        void LoadItem(string key, Action<bool> callback);
        void Bind(Action handler);
        void Reset();
        void Update();
        void Show();
    }
}
