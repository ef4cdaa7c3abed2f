/*
 * One entry of a template list with a type, id, level, short name and full name. Entries sort by
 * name through String.Compare, which compares using the current culture.
 */
using System;
using System.Web;


namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class TemplateListElement: IComparable
    {
        public int type = 0;
        public int id = 0;
        public int level = 0;
        public string name = "";
        public string fullName = "";
        
        int IComparable.CompareTo(object obj)
        {
            TemplateListElement ql = (TemplateListElement)obj;
            int rslt = System.String.Compare(this.name, ql.name);
            return rslt;
        }
    }
}
