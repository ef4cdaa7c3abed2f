/*
 * Builds HTML preview markup for a sequence of PreviewItem objects, either as Bootstrap-style
 * cards or as a striped table. RenderPreviewAsync simply delegates to the card layout. Both
 * layouts cap the output at options.MaxItems and append a footer giving the number of items left
 * out. For local images, the injected media path service turns each item's LocalImagePath into the
 * relative path written into the img src. No state changes between calls; every method builds its
 * string in a fresh StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TVTools.Plugins.Interfaces.Models;

namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Service de rendu de prévisualisation avec support des images locales et distantes
    /// </summary>
    public class PreviewRenderService : IPreviewRenderService
    {
        /// <summary>
        /// Used only to turn an item's LocalImagePath into the relative path placed in an img src.
        /// </summary>
        private readonly IMediaPathService _mediaPathService;

        /// <summary>
        /// Initialise une nouvelle instance du service de rendu de prévisualisation
        /// </summary>
        /// <param name="mediaPathService">Service de gestion des chemins de médias</param>
        public PreviewRenderService(IMediaPathService mediaPathService)
        {
            _mediaPathService = mediaPathService ?? throw new ArgumentNullException(nameof(mediaPathService));
        }

        /// <summary>
        /// Rend une prévisualisation HTML des éléments spécifiés
        /// </summary>
        /// <param name="items">Éléments à prévisualiser</param>
        /// <param name="options">Options de rendu</param>
        /// <returns>HTML de prévisualisation</returns>
        public async Task<string> RenderPreviewAsync(IEnumerable<PreviewItem> items, PreviewRenderOptions options = null)
        {
            // A null options argument falls back to default PreviewRenderOptions, so callers can
            // omit it.
            if (options == null)
                options = new PreviewRenderOptions();

            // Par défaut, utiliser le rendu en format carte
            return await RenderCardPreviewAsync(items, options);
        }

        /// <summary>
        /// Rend une prévisualisation HTML des éléments au format carte
        /// </summary>
        /// <param name="items">Éléments à prévisualiser</param>
        /// <param name="options">Options de rendu</param>
        /// <returns>HTML de prévisualisation au format carte</returns>
        public async Task<string> RenderCardPreviewAsync(IEnumerable<PreviewItem> items, PreviewRenderOptions options = null)
        {
            if (options == null)
                options = new PreviewRenderOptions();

            var html = new StringBuilder();

            // Only the first MaxItems items are rendered. For example, 25 items with MaxItems 10
            // produce 10 cards.
            var limitedItems = items.Take(options.MaxItems).ToList();

            foreach (var item in limitedItems)
            {
                // Each item opens three nested divs: the outer preview-item, a row, and then
                // either the image column or the content column. The three appends after the
                // content close them in reverse order.
                html.Append($"<div class='preview-item {options.CssClass}'>");

                html.Append("<div class='row'>");

                // Image (gauche)
                if (options.ShowImages)
                {
                    html.Append("<div class='col-auto'>");

                    // Image choice runs in priority order: the cached local file if local images
                    // are enabled and the item has one, then the remote ImageUrl, then the
                    // placeholder text.
                    if (options.UseLocalImages && item.HasLocalImage)
                    {
                        var relativePath = _mediaPathService.GetRelativeImagePath(item.LocalImagePath);
                        html.Append($"<img src='{System.Web.HttpUtility.HtmlEncode(relativePath)}' class='preview-image' alt='Thumbnail' ");
                        // The recordset id attribute is written only on cached local images, never
                        // on external ones.
                        if (options.RecordSetId.HasValue)
                            html.Append($"data-recordset-id='{options.RecordSetId}' ");
                        html.Append("data-media-type='cached' />");
                    }
                    else if (!string.IsNullOrEmpty(item.ImageUrl))
                    {
                        html.Append($"<img src='{System.Web.HttpUtility.HtmlEncode(item.ImageUrl)}' class='preview-image' alt='Thumbnail' data-media-type='external' />");
                    }
                    else
                    {
                        html.Append($"<div class='preview-no-image'>{options.NoImagePlaceholder}</div>");
                    }

                    html.Append("</div>");
                }

                // Contenu (droite)
                html.Append("<div class='col'>");

                // Titre
                html.Append($"<div class='preview-title'>{System.Web.HttpUtility.HtmlEncode(item.Title ?? "Sans titre")}</div>");

                // Description
                if (options.ShowDescription && !string.IsNullOrEmpty(item.Description))
                {
                    html.Append($"<div class='preview-description'>{System.Web.HttpUtility.HtmlEncode(item.Description)}</div>");
                }

                // Date
                if (item.PublishDate.HasValue)
                {
                    // Formatted as day/month/year with a 24-hour time, for example 05/03/2024
                    // 14:30.
                    html.Append($"<div class='preview-date'>{item.PublishDate.Value:dd/MM/yyyy HH:mm}</div>");
                }

                // Médias supplémentaires si disponibles
                if (item.MediaFields.Any())
                {
                    // Only the number of media fields is shown, not their content.
                    html.Append($"<div class='preview-media-info'><small class='text-muted'><i class='fas fa-paperclip'></i> {item.MediaFields.Count} média(s)</small></div>");
                }

                // Closes the content column, then the row, then the outer preview-item div.
                html.Append("</div>");
                html.Append("</div>");
                html.Append("</div>");
            }

            // The footer reports the items that were cut off. With 25 items and MaxItems 10, it
            // reads "... et 15 autres articles".
            if (items.Count() > options.MaxItems)
            {
                html.Append($"<div class='text-center text-muted p-2'>... et {items.Count() - options.MaxItems} autres articles</div>");
            }

            // No asynchronous work happens here; the finished string is wrapped in a completed
            // task.
            return await Task.FromResult(html.ToString());
        }

        /// <summary>
        /// Rend une prévisualisation HTML des éléments au format tableau
        /// </summary>
        /// <param name="items">Éléments à prévisualiser</param>
        /// <param name="columns">Colonnes à afficher</param>
        /// <param name="options">Options de rendu</param>
        /// <returns>HTML de prévisualisation au format tableau</returns>
        public async Task<string> RenderTablePreviewAsync(IEnumerable<PreviewItem> items, IEnumerable<string> columns, PreviewRenderOptions options = null)
        {
            if (options == null)
                options = new PreviewRenderOptions();

            var html = new StringBuilder();
            var limitedItems = items.Take(options.MaxItems).ToList();
            // The column list is materialized so that the header and the rows iterate the same
            // names in the same order.
            var columnList = columns.ToList();

            html.Append($"<table class='table table-striped {options.CssClass}'>");

            // En-têtes
            html.Append("<thead><tr>");
            if (options.ShowImages)
            {
                // A column counts as an image column when its lowercased name contains "image" or
                // "thumbnail". However many such columns exist, they produce a single Image
                // header. Columns "Title", "ThumbnailUrl" and "ImageAlt" give the headers Image
                // and Title.
                if (columnList.Any(c => c.ToLower().Contains("image") || c.ToLower().Contains("thumbnail")))
                    html.Append("<th>Image</th>");
            }

            // The remaining data columns keep their given order. The body applies the same filter,
            // so each cell lines up under its header.
            foreach (var column in columnList.Where(c => !c.ToLower().Contains("image") && !c.ToLower().Contains("thumbnail")))
            {
                html.Append($"<th>{System.Web.HttpUtility.HtmlEncode(column)}</th>");
            }
            html.Append("</tr></thead>");

            // Corps
            html.Append("<tbody>");
            foreach (var item in limitedItems)
            {
                html.Append("<tr>");

                // Colonnes d'image
                if (options.ShowImages)
                {
                    // This repeats the header test exactly, so a row has an image cell only when
                    // the header has an Image column.
                    if (columnList.Any(c => c.ToLower().Contains("image") || c.ToLower().Contains("thumbnail")))
                    {
                        html.Append("<td>");
                        // The image precedence is the same as in the card layout, but the image is
                        // shown smaller and without data attributes.
                        if (options.UseLocalImages && item.HasLocalImage)
                        {
                            var relativePath = _mediaPathService.GetRelativeImagePath(item.LocalImagePath);
                            html.Append($"<img src='{System.Web.HttpUtility.HtmlEncode(relativePath)}' class='preview-image-small' style='max-width:100px;max-height:75px;' />");
                        }
                        else if (!string.IsNullOrEmpty(item.ImageUrl))
                        {
                            html.Append($"<img src='{System.Web.HttpUtility.HtmlEncode(item.ImageUrl)}' class='preview-image-small' style='max-width:100px;max-height:75px;' />");
                        }
                        else
                        {
                            html.Append(options.NoImagePlaceholder);
                        }
                        html.Append("</td>");
                    }
                }

                // Colonnes de données
                foreach (var column in columnList.Where(c => !c.ToLower().Contains("image") && !c.ToLower().Contains("thumbnail")))
                {
                    // Each data cell is looked up by its column name on the item. A null value
                    // becomes an empty cell.
                    var value = item.GetFieldValue(column);
                    html.Append($"<td>{System.Web.HttpUtility.HtmlEncode(value ?? "")}</td>");
                }

                html.Append("</tr>");
            }
            html.Append("</tbody>");

            html.Append("</table>");

            // This works like the card footer but counts rows. For example, 12 items with MaxItems
            // 5 read "... et 7 autres lignes".
            if (items.Count() > options.MaxItems)
            {
                html.Append($"<div class='text-center text-muted p-2'>... et {items.Count() - options.MaxItems} autres lignes</div>");
            }

            return await Task.FromResult(html.ToString());
        }
    }
}
