/*
 * Single-method contract that is handed a Dashboard.SessionController to process.
 */
namespace App.Caching
{
    internal interface IResultSink
    {
        void Handle(Dashboard.SessionController session);
    }
}
