/*
 * Empty internal class whose only member is a parameterless constructor; no state.
 */
using System.Xml.Serialization;
using MediaType = NorraRia.Models.MediaType;

namespace NorraRia.Datas.Common.Middleware.Medias.Base;

internal class MediaServiceBase
{
    public MediaServiceBase()
    {
    }
}
