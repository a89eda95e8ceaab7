/*
 * Passes a security-code image to event handlers; the constructor sets it once and it is only read
 * afterwards.
 */
using System;
using Obvenix.Net;
using System.Drawing;

namespace Obvenix.Services
{
    public class GetSecCodeCompletedArgs : EventArgs
    {
        private Image m_SecCodeImage;
        public Image SecCodeImage { get { return m_SecCodeImage; } }

        public GetSecCodeCompletedArgs(Image seccodeImage)
        {
            m_SecCodeImage = seccodeImage;
        }
    }
}
