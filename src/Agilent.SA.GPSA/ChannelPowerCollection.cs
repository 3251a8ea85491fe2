/*
 * Keeps one power value per channel. Resize sets the count and array length;
 * SetChannelPowerResults copies into that array. ChannelPower returns the stored array itself, so
 * callers see later copies into it.
 */
using System;

namespace Agilent.SA.GPSA
{
    public class ChannelPowerCollection
    {
        private double[] m_channelPower;
        private int m_NumberOfChannels;

    	public ChannelPowerCollection()
        {
            m_channelPower = new double[0];
            m_NumberOfChannels = 0;
        }

        public void Resize(int channels)
        {
            // An unchanged size keeps the existing array and its values, while a new size starts
            // from zeros.
            if (m_channelPower.Length != channels)
            {
                m_channelPower = new double[channels];
            }
            m_NumberOfChannels = channels;
        }

        public void SetChannelPowerResults(double[] power)
        {
            // A null array, or one whose length differs from the current size, is ignored and the
            // old values stay, so Resize to the matching count must come first.
            if (power != null)
            {
                if (power.Length == m_channelPower.Length)
                {
                    Array.Copy(power, m_channelPower, power.Length);
                }
            }
        }

        public double[] ChannelPower
        {
            get 
            {
                return m_channelPower;
            }
        }

        public int NumberOfChannels
        {
            get 
            {
                return m_NumberOfChannels;
            }
        }
    }
}
