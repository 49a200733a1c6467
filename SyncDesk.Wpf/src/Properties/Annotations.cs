namespace SyncDesk.Wpf.Annotations
{
    using System;

    /// <summary>
    /// Marks the method that raises PropertyChanged for the property named in its argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
