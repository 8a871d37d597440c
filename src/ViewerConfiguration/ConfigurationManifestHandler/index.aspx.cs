/*
 * Points the page's html element at the manifest handler by copying a configBase or
 * viewerConfigUri query value into its manifest attribute; configBase wins, and with neither
 * present no attribute is set.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Viewer
{
    public class index : Page
    {
        protected HtmlGenericControl HtmlTag;

        protected void Page_Load(object sender, EventArgs e)
        {
            string configBase = null, viewerConfigUri = null;
            // Keys are matched lowercased, so ConfigBase and CONFIGBASE both count; null keys are
            // skipped.
            foreach (var param in Request.QueryString.AllKeys)
            {
                if (param != null && param.ToLowerInvariant().Equals("configbase")) configBase = Request.Params[param];
                if (param != null && param.ToLowerInvariant().Equals("viewerconfiguri")) viewerConfigUri = Request.Params[param];
            }

            if (configBase != null)
            {
                HtmlTag.Attributes["manifest"] = "manifest.ashx?configBase=" + configBase;
            }
            else if (viewerConfigUri != null)
            {
                HtmlTag.Attributes["manifest"] = "manifest.ashx?viewerConfigUri=" + viewerConfigUri;
            }
        }
    }


}
