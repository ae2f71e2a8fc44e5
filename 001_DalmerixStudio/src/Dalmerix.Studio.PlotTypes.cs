/*
 * Plain data for plotting: PlotPage describes one output page with its paper size and either a
 * scale or a layout, and PlotOpts holds pen widths, style table and stamp settings.
 */
using System;
using System.Globalization;

namespace Dalmerix.Studio
{
    public sealed class PlotPage
    {
        public string Name = "", Title = "";
        public double X0, Y0, X1, Y1;
        /// <summary>
        /// Paper defaults to 420 by 297; a K of zero or less is shown as fitting the paper.
        /// </summary>
        public double PW = 420, PH = 297, K;
        public ACadSharp.Objects.Layout Layout;
        internal Scene Paper;
        public int Viewports;
        public bool Transp;

        public override string ToString()
        {
            if (Layout != null)
                return Name + "   " + Plot.PaperName(PW, PH) + "   " + Viewports + " khung nhìn" + (Title.Length > 0 ? "   " + Title : "");
            // Scale is formatted with invariant culture, so K = 12.5 gives "1:12.5"; an empty Name
            // adds no leading separator.
            return (Name.Length > 0 ? Name + "   " : "") + Plot.PaperName(PW, PH)
                 + (K > 0 ? "  1:" + K.ToString("0.##", CultureInfo.InvariantCulture) : "  vừa khổ")
                 + (Title.Length > 0 ? "   " + Title : "");
        }
    }

    public sealed class PlotOpts
    {
        public PlotStyleTable Table;
        public bool Mono = true;
        public double Thin = 0.13, Bold = 0.30, Heavy = 0.50;
        public bool ExactLw = true;
        public bool TableFromLayout = true;
        public string DwgDir;
        public PlotStamp Stamp;
        public string DwgName, Device;
        public DateTime? StampTime;
    }
}
