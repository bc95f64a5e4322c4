/*
 * Turns PropertyChanged notifications for one property into an observable of that property's
 * current value.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class PropertyChangedExtensions
    {
        public static IObservable<T> GetPropertyAsObservable<T>(this INotifyPropertyChanged @class,
            Expression<Func<T>> property)
        {
            // Takes the name from a member lambda such as () => Title; any other body gives an
            // empty name, which matches only events raised with an empty PropertyName.
            string propertyName = (property.Body as MemberExpression)?.Member.Name ?? string.Empty;

            // The lambda is compiled and invoked again on each matching event, and each
            // subscription attaches its own event handler.
            return
                Observable.FromEventPattern<PropertyChangedEventArgs>(@class, nameof(INotifyPropertyChanged.PropertyChanged)).Where(a => a.EventArgs.PropertyName == propertyName)
                    .Select(a => property.Compile().Invoke());
        }
    }
}
