// Stand-in for the game's API: view models, binding lists and data-source attributes (TaleWorlds.Library).
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TaleWorlds.Library
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class DataSourceProperty : Attribute { }

    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName] string propertyName = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
        /// <summary>
        /// This stub drops the value and raises only PropertyChanged, while the game's ViewModel
        /// also raises a separate with-value event that carries it.
        /// </summary>
        public void OnPropertyChangedWithValue<T>(T value, [CallerMemberName] string propertyName = null) { OnPropertyChanged(propertyName); }
        public virtual void OnFinalize() { }

        /// <summary>A command bound in a movie: a public method of the view model (extenders may add more).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryGetCommand(string name, out object target, out MethodInfo method)
        {
            target = this;
            method = GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return method != null;
        }

        public void ExecuteCommand(string commandName, object[] parameters)
        {
            if (!TryGetCommand(commandName, out object target, out MethodInfo method)) throw new MissingMethodException(GetType().Name, commandName);
            method.Invoke(target, method.GetParameters().Length == 0 ? null : parameters);
        }
    }

    public class MBBindingList<T> : Collection<T> { }
}
