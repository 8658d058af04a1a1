/*
 * Bundles data passed with an event: a product or list of products, one or many Revit elements, a
 * project id and custom schedule columns.
 */
using ObveRa.Common.Models;
using System;
using System.Collections.Generic;

namespace ObveRa.Common
{
   public class OpenApplyMaterialsEventArgs:EventArgs
    {
        public Product Product { get; set; }
        public RevitElement RevitElement { get; set; }
        public List<RevitElement>  RevitElements { get; set; }
        public string ProjectId { get; set; }
        public List<Product> Products { get; set; }
        public List<ScheduleCustomColumn> CustomProp { get; set; }
    }
}
