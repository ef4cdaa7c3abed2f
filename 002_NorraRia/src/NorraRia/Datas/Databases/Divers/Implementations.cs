/*
 * Declares an empty internal class whose only member is a parameterless constructor.
 */
namespace NorraRia.Datas.Databases.Divers
{
    class Implementations
    {
        public Implementations(){
        }
    }
}
