/*
 * Per-import lookup state: a customer code and an article-number map whose keys compare
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using Selletec.ErpLink.Json;

namespace Selletec.ErpLink.Fortnox
{
        public class ImportContext
        {
        public string CustomerCode { get; set; }
        public Dictionary<string, string> ArticleNumber { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
