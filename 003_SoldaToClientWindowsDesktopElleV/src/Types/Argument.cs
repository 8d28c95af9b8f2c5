using System;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Types {
    /// <summary>
    /// An optional value: HasValue turns true once Value is set.
    /// </summary>
    [Serializable]
    public class Argument<T> {
        private T _value;
        private bool _hasValue;

        public bool HasValue {
            get {
                return _hasValue;
            }
        }

        public T Value {
            get {
                return _value;
            }
            set {
                _value = value;
                _hasValue = true;
            }
        }
    }
}
