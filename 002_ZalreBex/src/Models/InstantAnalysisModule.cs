/*
 * Describes an analysis module and how its inputs are edited in a user interface. Each module
 * holds a list of Parameter entries, and each Parameter points to one UIComponent that describes
 * the control, its limits, default and info texts. Newtonsoft.Json is imported, and Json.NET
 * writes public fields as well as properties, so the Parameters and Options fields travel with the
 * object just as the properties do.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalreBex.Models
{
    public class InstantAnalysisModule
    {
        public InstantAnalysisModule()
        {
        }

        public string Name { get; set; }
        public string Tooltip { get; set; }
        public string Description { get; set; }

        public Boolean Preview { get; set; }
        /// <summary>
        /// A public field rather than a property; it starts as an empty list, so a new instance can
        /// be appended to without a null check.
        /// </summary>
        public List<Parameter> Parameters = new List<Parameter>();
        public Boolean Shared { get; set; }
        public string Icon { get; set; }

        public class Parameter
        {
            public Parameter()
            {
            }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Type { get; set; }
            public UIComponent Ui { get; set; }

        }

        public class UIComponent
        {
            public UIComponent()
            {
            }
            public string Component { get; set; }
            public string Label { get; set; }
            public List<object> Options = new List<object>();
            public object Min { get; set; }
            public object Max { get; set; }
            public object Step { get; set; }
            public object Default { get; set; }

            public Boolean Optional { get; set; }
            public Boolean Hidden { get; set; }

            public List<int> HiddenStructures { get; set; }
            public List<string> HiddenDatasetApproaches { get; set; }


            public string InfoTitle { get; set; }
            public List<string> InfoDescription { get; set; }
            public List<string> InfoContent { get; set; }
            public string InfoTooltip { get; set; }
        }
    }
}
