using ObveRa.Common.Models;
using System;
using System.Collections.Generic;

namespace ObveRa.Common
{
   /// <summary>
   /// Product to apply, plus one target element, a list of elements, or both.
   /// </summary>
   public class OpenApplyMaterialsEventArgs:EventArgs
    {
        public Product Product { get; set; }
        public RevitElement RevitElement { get; set; }
        public List<RevitElement>  RevitElements { get; set; }
    }
}
