/*
 * Carries an exception to event subscribers, and declares the two handler delegate types the
 * compressor classes use to report failure or completion.
 */
using System;

namespace ISOtoZipConverter
{
    public class ExceptionEventArgs : EventArgs
    {
        private Exception ex = null;
        public Exception ExceptionData
        {
            get { return ex; }
        }

        public ExceptionEventArgs(Exception ex)
        {
            this.ex = ex;
        }
    }
    public delegate void ExceptionOccuredHandler(object sender, ExceptionEventArgs e);
    public delegate void FinishEventHandler(object sender, EventArgs e);
}
