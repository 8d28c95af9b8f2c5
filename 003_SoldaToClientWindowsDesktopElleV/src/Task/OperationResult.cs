/*
 * Carries the outcome of an operation: a typed result, a message and a success flag, all freely
 * settable. The parameterless constructor starts out failed, with an empty message and Result at
 * its type's default. Callers therefore only set Success once the work succeeds.
 */
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.ElleVio.Task {
    public class OperationResult<T> {
        private T _result;
        private string _message;
        private bool _success;

        public T Result {
            get {
                return _result;
            }
            set {
                _result = value;
            }
        }

        public string Message {
            get {
                return _message;
            }
            set {
                _message = value;
            }
        }

        public bool Success {
            get {
                return _success;
            }
            set {
                _success = value;
            }
        }

        public OperationResult() {
            _message = string.Empty;
            _success = false;
        }

        /// <summary>
        /// Takes all three values as given, so unlike the other constructor the message can end up
        /// null.
        /// </summary>
        public OperationResult(T result, string message, bool success) {
            _result = result;
            _message = message;
            _success = success;
        }
    }
}
