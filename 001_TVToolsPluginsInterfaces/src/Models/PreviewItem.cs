using System;
using System.Collections.Generic;

namespace TVTools.Plugins.Interfaces.Models
{
    /// <summary>
    /// Representación genérica de un ítem del feed con campos flexibles
    /// </summary>
    public class PreviewItem
    {
        /// <summary>
        /// Campos dinámicos del ítem
        /// </summary>
        public Dictionary<string, object> Fields { get; set; } = new();
        
        /// <summary>
        /// Campos multimedia del ítem
        /// </summary>
        public Dictionary<string, string> MediaFields { get; set; } = new();
        
        /// <summary>
        /// Título principal del ítem
        /// </summary>
        public string Title { get; set; }
        
        /// <summary>
        /// Descripción o contenido
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// Fecha de publicación
        /// </summary>
        public DateTime? PublishDate { get; set; }
        
        /// <summary>
        /// URL de imagen
        /// </summary>
        public string ImageUrl { get; set; }
        
        /// <summary>
        /// Ruta local de imagen
        /// </summary>
        public string LocalImagePath { get; set; }
        
        /// <summary>
        /// Indica si el item tiene imagen local
        /// </summary>
        public bool HasLocalImage => !string.IsNullOrEmpty(LocalImagePath);

        /// <summary>
        /// Helper para obtener un campo específico
        /// </summary>
        public string GetFieldValue(params string[] fieldNames)
        {
            foreach (var name in fieldNames)
            {
                // For each name, the lookup tries the exact key first, then the key with "dc" in
                // front, then the key with a leading "dc" removed. The first name that matches any
                // of these wins. Keys are matched with the dictionary's default comparer, so the
                // match is case-sensitive.
                if (Fields.ContainsKey(name))
                    return Fields[name]?.ToString();
                
                // For example, asking for "title" also finds a field stored as "dctitle".
                var dcName = "dc" + name;
                if (Fields.ContainsKey(dcName))
                    return Fields[dcName]?.ToString();
                
                // The length check stops a bare "dc" from being reduced to an empty key.
                if (name.StartsWith("dc") && name.Length > 2)
                {
                    var withoutDc = name.Substring(2);
                    if (Fields.ContainsKey(withoutDc))
                        return Fields[withoutDc]?.ToString();
                }
            }
            // Returns null when nothing matches and also when no names are passed. A key that is
            // present with a null value also returns null, and it stops the search at that point.
            return null;
        }
        
        /// <summary>
        /// Helper para detectar si un campo es multimedia
        /// </summary>
        public static bool IsMediaField(string fieldName)
        {
            // This is a substring match, so names such as "mediacontent" or "itunesimage" count as
            // media fields. It also means "dcenclosure" is already covered by "enclosure".
            var mediaFields = new[] { "enclosure", "dcenclosure", "image", "thumbnail", "media", "photo", "picture", "video", "audio", "attachment" };
            // ToLower uses the current culture, and a null fieldName throws here.
            var lowerFieldName = fieldName.ToLower();
            return Array.Exists(mediaFields, mf => lowerFieldName.Contains(mf));
        }
        
        /// <summary>
        /// Helper para detectar si un valor es una imagen
        /// </summary>
        public static bool IsImageValue(string fieldName, string value)
        {
            // An empty value is never treated as an image, even when the field name suggests one.
            if (string.IsNullOrEmpty(value)) return false;
            
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" };
            var lowerValue = value.ToLower();
            
            // A name containing "image", "thumbnail" or "photo" is enough on its own, whatever the
            // value holds. Extension matching only looks at the end of the value, so a URL that
            // has a query string after ".jpg" does not match by extension.
            return Array.Exists(imageExtensions, ext => lowerValue.EndsWith(ext)) ||
                   fieldName.ToLower().Contains("image") ||
                   fieldName.ToLower().Contains("thumbnail") ||
                   fieldName.ToLower().Contains("photo");
        }
    }
    
    /// <summary>
    /// Alias de PreviewItem para compatibilidad hacia atrás
    /// </summary>
    [Obsolete("Use PreviewItem instead")]
    public class UniversalPreviewItem : PreviewItem { }
}
