/*
 * Wraps a WPF Binding in an object that implements INotifyPropertyChanged; the constructor sets
 * the Binding once, and outside code can only read it.
 */
using System.ComponentModel;
using System.Windows.Data;

// ReSharper disable once CheckNamespace
namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    // see http://stackoverflow.com/questions/29719066/mvvm-one-way-binding-from-property-without-the-setter
    public class BindingAdapter : INotifyPropertyChanged
    {
        public BindingAdapter(Binding binding)
        {
            this.Binding = binding;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Binding Binding { get; private set; }
    }
}
