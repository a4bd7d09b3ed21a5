/*
 * Wraps a string so that changing Value raises a property-change notification, and converts
 * implicitly to and from plain strings.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ThymeApp
{
  [Serializable]
    public class BindableString : IObservableItem 
    {
        public string _value;

        public string Value
        {
            get => _value;
            set
            {
                // Equal values are skipped so no-op assignments raise no notification.
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }
        public BindableString() {}
        public BindableString(string s)
        {
            Value = s;
        }

        public static implicit operator string(BindableString s)
        {
            return s.Value;
        }

        /// <summary>
        /// This makes a new instance, so assigning a string to a BindableString variable swaps the
        /// object instead of notifying listeners.
        /// </summary>
        public static implicit operator BindableString(string s)
        {
            return new BindableString(s);
        }

     
    }
}
