/*
 * Licence record built on basicParametersClass, holding two TVTLicenceItem lists. putArgument
 * calls putArgument on each item of ldi in order; ldiD is not visited, and faitArgument does
 * nothing.
 */
using System.Collections.Generic;

namespace QuaviZo.sources
{
    public class TVTLicence : basicParametersClass
    {
        public int company_ID = 0;
        public int level = 0;
        public List<TVTLicenceItem> ldi = new List<TVTLicenceItem>();
        public List<TVTLicenceItem> ldiD = new List<TVTLicenceItem>();

        public void putArgument()
        {
            if (ldi.Count > 0)
            {
                for (int i = 0; i < ldi.Count; i++)
                {
                    ldi[i].putArgument();
                }
            }
        }

        public void faitArgument()
        {
        }

        public TVTLicence()
        {
        }
    }
}
