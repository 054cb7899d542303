/*
 * Builds exceptions whose message ends with the text the native XBGetXBError routine writes for
 * the given input, optionally after the caller's own message.
 */
using System;
using System.Text;
using NativeInterop;

namespace Melretro.SQLsafe.Service.Filter.XBlade {
    public class XBException : Exception {
        public XBException(string inputMessage)
            : base(GetXBMessage(inputMessage)) {
        }

        public XBException(string message, string xbMessage)
            : base(string.Format("{0} {1}", message, GetXBMessage(xbMessage))) {
        }

        public XBException(string message, Exception innerException, string xbMessage) 
            : base(string.Format("{0} {1}", message, GetXBMessage(xbMessage)), innerException) {
        }

        /// <summary>
        /// The native call fills a 1024-character buffer bounded by its capacity; the returned text
        /// is whatever it wrote.
        /// </summary>
        private static string GetXBMessage(string inputMessage) {
            StringBuilder errorMessage = new StringBuilder(1024);
            BackupNativeMethods.XBGetXBError(inputMessage, errorMessage, errorMessage.Capacity);
            return errorMessage.ToString();
        }
    }
}
