// PLACEHOLDER (issue 7): compile-level shape only.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObveRa.Common.Models;

namespace ObveRa.Common.Service
{
    public static class MhSharedParametersApplyService
    {
        public static int ApplyToLinkedTypes(Document doc, List<MhSharedParameterDefinition> definitions, List<Product> products)
            => throw new NotImplementedException();
    }
}
