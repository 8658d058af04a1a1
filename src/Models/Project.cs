using System;
using System.Collections.Generic;
using System.Linq;

namespace ObveRa.Common.Models {
    /// <summary>
    /// Project DTO for Daldavel platform.
    /// </summary>
    public class Project
    {
        public string? projectId { get; set; }
        public string? projectName { get; set; }
        public string? revitId { get; set; }
        public string? revitModelName { get; set; }

        /// <summary>
        /// Access level from GET /projects.
        /// </summary>
        public string? userPermission { get; set; }

        /// <summary>
        /// Pro feature keys of the project; null when the response does not include them.
        /// </summary>
        public List<string>? proFeatures { get; set; }

        /// <summary>
        /// True for the Admin and Creator permissions.
        /// </summary>
        public bool CanLinkToRevit =>
            string.Equals(userPermission, "Admin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(userPermission, "Creator", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null when no model name is stored, so no tooltip is shown.
        /// </summary>
        public string? LinkedRevitModelTooltip =>
            !string.IsNullOrEmpty(revitModelName) ? "This Project is linked to " + revitModelName : null;

    }
}
