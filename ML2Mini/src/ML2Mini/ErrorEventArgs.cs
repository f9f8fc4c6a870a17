/*
 * Carries no data; the handler learns only the sender.
 */
using System;

namespace ML2Mini
{
    public class ErrorEventArgs : EventArgs
    {
    }
}
