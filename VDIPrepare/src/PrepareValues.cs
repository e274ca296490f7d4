/*
 * Holds three optional string values, a time zone, a local admin and a processor type, each behind
 * a get and set method pair; all start as null and each setter stores whatever it is given,
 * including null.
 */
using System;



namespace Selvidex.Telvino.VDIPrepare
{
    class PrepareValues
    {
        String timeZone = null;
        String localAdmin = null;
        String processorType = null;

        public String getTimeZone()
        {
            return this.timeZone;
        }
        public void setTimeZone(String tz)
        {
            this.timeZone = tz;
        }
     
        public String getLocalAdmin()
        {
            return this.localAdmin;
        }
        public void setLocalAdmin(String la)
        {
            this.localAdmin = la;
        }
     
        public String getProcessorType()
        {
            return this.processorType;
        }
        public void setProcessorType(String pt)
        {
            this.processorType = pt;
        }

    }
}
