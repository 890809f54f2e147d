/*
 * Hint view with write-only HintEnabled and HintText, a double-returning GetLevel, callback
 * registration and Refresh.
 */
using System;

namespace App.Caching
{
    internal interface IHintView
    {
        bool HintEnabled { set; }
        string HintText { set; }

        double GetLevel();
        void SetCallback(Action callback);
        void Refresh();
    }
}
