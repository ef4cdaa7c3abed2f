/*
 * Plain record of a question with its answer, comment and date.
 */
using System;

namespace QuaviZo.sources
{
    public class stats
    {
       public DateTime date;
       public String question = "";
       public  String answer = "";
       public String comment = "";
    }
}
