namespace Org.PIS.PDF
{
    /// <summary>
    /// Where a visible signature goes: the page number, then the lower-left and upper-right
    /// corners of its rectangle in PDF points.
    /// </summary>
    public class PdfPageCoordinates
    {
        public short Page { get; }
        public int Llx { get; }
        public int Lly { get; }
        public int Urx { get; }
        public int Ury { get; }

        public PdfPageCoordinates(short page, int llx, int lly, int urx, int ury)
        {
            Page = page;
            Llx = llx;
            Lly = lly;
            Urx = urx;
            Ury = ury;
        }
    }
}
