// Stand-in for MvvmCross's MvxViewModel and MvxViewModel<TParameter> (MvvmCross is not served by NuGet).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MvvmCross.ViewModels
{
    public abstract class MvxViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual Task Initialize() => Task.CompletedTask;

        // Takes the property's name from the expression without evaluating it.
        public Task RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            return RaisePropertyChanged(((MemberExpression)body).Member.Name);
        }

        /// <summary>
        /// Raises the event synchronously on the calling thread, while MvvmCross by default
        /// marshals it to the UI thread.
        /// </summary>
        public Task RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return Task.CompletedTask;
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) { return false; }
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    public abstract class MvxViewModel<TParameter> : MvxViewModel
    {
        public abstract void Prepare(TParameter parameter);
    }
}
