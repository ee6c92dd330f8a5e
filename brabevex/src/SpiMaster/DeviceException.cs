/*
 * Exception that carries a board ErrorCode, with its message taken from Board.ErrorToMessage.
 */
namespace brabevex.SpiMaster {
    public class DeviceException : System.Exception {
        private readonly ErrorCode m_error;

        public DeviceException(ErrorCode error)
            : base(Board.ErrorToMessage(error)) {
            m_error = error;
        }

        public ErrorCode ErrorCode {
            get { return m_error; }
        }
    }
}
