/*
 * Pulls structured data out of HTML and reports it as SchemaItem records.
 * ExtractAndValidateSchemas loads the page with HtmlAgilityPack, sends each non-empty JSON-LD
 * script through ValidateJsonLd and builds one Microdata item per element that has both itemscope
 * and itemtype. ValidateJsonLd parses the JSON and, for an object root or each object in an array
 * root, lets ValidateJsonLdObject add types, property counts, warnings and errors to the same
 * item. Exceptions while parsing or reading values are recorded on that item instead of
 * propagating, so one bad script does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HtmlAgilityPack;
using SEOTool.Models;

namespace SEOTool.Services
{
    public static class SchemaAnalysisService
    {
        /// <summary>
        /// Finds and parses structured data (JSON-LD and Microdata) from a page's HTML.
        /// </summary>
        public static List<SchemaItem> ExtractAndValidateSchemas(string pageUrl, string html)
        {
            var schemas = new List<SchemaItem>();
            // Null, empty or whitespace-only HTML yields an empty list.
            if (string.IsNullOrWhiteSpace(html)) return schemas;

            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // 1. Extract JSON-LD
            var scripts = doc.DocumentNode.SelectNodes("//script[@type='application/ld+json']");
            // SelectNodes returns null, not an empty collection, when nothing matches.
            if (scripts != null)
            {
                // The type attribute must equal "application/ld+json" exactly; each script becomes
                // one item even if it holds several entities.
                foreach (var script in scripts)
                {
                    string jsonContent = script.InnerText?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(jsonContent)) continue;

                    var item = ValidateJsonLd(pageUrl, jsonContent);
                    schemas.Add(item);
                }
            }

            // 2. Extract Microdata (itemtype attributes)
            var microdataNodes = doc.DocumentNode.SelectNodes("//*[@itemscope and @itemtype]");
            if (microdataNodes != null)
            {
                // Nested itemscope elements are selected too, so each nested entity becomes its
                // own item.
                foreach (var mdNode in microdataNodes)
                {
                    string itemType = mdNode.GetAttributeValue("itemtype", "").Trim();
                    string shortType = itemType.Contains('/') ? itemType.Substring(itemType.LastIndexOf('/') + 1) : itemType;

                    var item = new SchemaItem
                    {
                        PageUrl = pageUrl,
                        SchemaFormat = "Microdata",
                        SchemaType = shortType,
                        IsValid = true,
                        RawJson = $"itemscope itemtype=\"{itemType}\""
                    };

                    // The XPath requires the attribute to exist, but its value can still be blank.
                    if (string.IsNullOrWhiteSpace(itemType))
                    {
                        item.IsValid = false;
                        item.ValidationErrors.Add("Microdata node has empty @itemtype.");
                    }

                    // Counts every itemprop descendant, including those inside nested entities, so
                    // an outer item's count includes its children's properties.
                    var subProps = mdNode.SelectNodes(".//*[@itemprop]");
                    item.PropertiesCount = subProps?.Count ?? 0;

                    if (item.PropertiesCount == 0)
                    {
                        item.ValidationWarnings.Add("Microdata entity contains zero declared itemprops.");
                    }

                    schemas.Add(item);
                }
            }

            return schemas;
        }

        /// <summary>
        /// Parses JSON-LD string and checks for basic schema.org compliance (@context, @type).
        /// </summary>
        private static SchemaItem ValidateJsonLd(string pageUrl, string rawJson)
        {
            var item = new SchemaItem
            {
                PageUrl = pageUrl,
                SchemaFormat = "JSON-LD",
                RawJson = rawJson,
                IsValid = true
            };

            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var root = doc.RootElement;

                if (root.ValueKind == JsonValueKind.Object)
                {
                    ValidateJsonLdObject(root, item);
                }
                else if (root.ValueKind == JsonValueKind.Array)
                {
                    // Collection graph of schemas
                    item.SchemaType = "Array Collection";
                    item.PropertiesCount = root.GetArrayLength();
                    foreach (var child in root.EnumerateArray())
                    {
                        // Non-object entries count toward the length but are not inspected.
                        if (child.ValueKind == JsonValueKind.Object)
                        {
                            ValidateJsonLdObject(child, item);
                        }
                    }
                }
                else
                {
                    item.IsValid = false;
                    item.ValidationErrors.Add("JSON-LD root must be an Object or Array.");
                }
            }
            catch (JsonException ex)
            {
                item.IsValid = false;
                item.SchemaType = "Malformed JSON";
                item.ValidationErrors.Add($"Invalid JSON syntax: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Catches failures outside JSON syntax, e.g. GetString throwing when @type is a
                // number or an object.
                item.IsValid = false;
                item.SchemaType = "Parsing Error";
                item.ValidationErrors.Add($"Schema error: {ex.Message}");
            }

            return item;
        }

        /// <summary>
        /// Adds one object's findings to a shared item without resetting it, so repeated calls for
        /// array elements accumulate types, counts, warnings and errors.
        /// </summary>
        private static void ValidateJsonLdObject(JsonElement obj, SchemaItem item)
        {
            // Check for @context (Should be https://schema.org)
            bool hasContext = obj.TryGetProperty("@context", out JsonElement contextEl);
            if (!hasContext)
            {
                item.ValidationWarnings.Add("Missing '@context' declaration (expected 'https://schema.org').");
            }
            else
            {
                string contextValue = contextEl.ValueKind == JsonValueKind.String
                    ? (contextEl.GetString() ?? "")
                    : contextEl.GetRawText();
                if (!contextValue.Contains("schema.org", StringComparison.OrdinalIgnoreCase))
                {
                    item.ValidationWarnings.Add($"Unrecognized @context value: '{contextValue}'. Standard is 'https://schema.org'.");
                }
            }

            // Check for @type
            bool hasType = obj.TryGetProperty("@type", out JsonElement typeEl);
            // An object with @graph but no @type is accepted; its types are taken from the graph
            // entries below.
            if (!hasType && !obj.TryGetProperty("@graph", out _))
            {
                item.IsValid = false;
                item.ValidationErrors.Add("Missing mandatory '@type' property.");
                item.SchemaType = "Unknown";
            }
            else if (hasType)
            {
                // Joining JsonElements uses their ToString, which for string elements is the plain
                // value: ["Product","Offer"] gives "Product, Offer".
                string typeValue = typeEl.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", typeEl.EnumerateArray())
                    : (typeEl.GetString() ?? "Unknown");

                if (string.IsNullOrWhiteSpace(item.SchemaType))
                    item.SchemaType = typeValue;
                else
                    item.SchemaType += $", {typeValue}";
            }

            // Check for @graph (multi-entity mapping)
            if (obj.TryGetProperty("@graph", out JsonElement graphEl) && graphEl.ValueKind == JsonValueKind.Array)
            {
                // When @graph is an array, only its entries are counted, not top-level keys such
                // as @context.
                item.PropertiesCount += graphEl.GetArrayLength();
                foreach (var graphItem in graphEl.EnumerateArray())
                {
                    if (graphItem.ValueKind == JsonValueKind.Object && graphItem.TryGetProperty("@type", out var gType))
                    {
                        string t = gType.ValueKind == JsonValueKind.Array
                            ? string.Join(", ", gType.EnumerateArray())
                            : (gType.GetString() ?? "");
                        // A type whose text already occurs anywhere in SchemaType is not added
                        // again; {"@graph":[{"@type":"WebSite"},{"@type":"Organization"}]} with no
                        // top-level type gives "WebSite + Organization".
                        if (!item.SchemaType.Contains(t))
                            item.SchemaType += (string.IsNullOrEmpty(item.SchemaType) ? "" : " + ") + t;
                    }
                }
            }
            else
            {
                int propCount = 0;
                // Counts every top-level key, @context and @type included, so
                // {"@context":…,"@type":"Product","name":"X"} adds 3.
                foreach (var prop in obj.EnumerateObject())
                {
                    propCount++;
                }
                item.PropertiesCount += propCount;
            }
        }
    }
}
