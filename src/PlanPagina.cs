using PdfSharp;

namespace ObriZa
{
    public class PlanPagina
    {

        string formaat;
        PageOrientation orientation;
        int xp;
        int yp;
        public int xmm;
        public int ymm;


        /// <summary>
        /// orient 0 means horizontal and any other value means vertical. An unknown format falls
        /// back to A4 portrait.
        /// </summary>
        public static PlanPagina GetPlanPagina(string formaat, int orient)
        {
            if (formaat == "A4")
            {
                if (orient == 0) return A4_Hor;
                else return A4_Vert;
            }

            if (formaat == "A3")
            {
                if (orient == 0) return A3_Hor;
                else return A3_Vert;
            }

            if (formaat == "A2")
            {
                if (orient == 0) return A2_Hor;
                else return A2_Vert;
            }

            if (formaat == "A1")
            {
                if (orient == 0) return A1_Hor;
                else return A1_Vert;
            }

            if (formaat == "A0")
            {
                if (orient == 0) return A0_Hor;
                else return A0_Vert;
            }

            return A4_Vert;

        }

        /// <summary>
        /// An unknown format stays at A4. Only orientation hor maps to Landscape; every other
        /// orientation maps to Portrait.
        /// </summary>
        public (PdfSharp.PageSize ps, PdfSharp.PageOrientation po) getPDFPage()
        {
            PdfSharp.PageSize ps = PdfSharp.PageSize.A4;
            PdfSharp.PageOrientation po = PdfSharp.PageOrientation.Landscape;

            if (formaat == "A4") ps = PdfSharp.PageSize.A4;
            if (formaat == "A3") ps = PdfSharp.PageSize.A3;
            if (formaat == "A2") ps = PdfSharp.PageSize.A2;
            if (formaat == "A1") ps = PdfSharp.PageSize.A1;
            if (formaat == "A0") ps = PdfSharp.PageSize.A0;

            if (orientation == PageOrientation.hor) po = PdfSharp.PageOrientation.Landscape;
            else po = PdfSharp.PageOrientation.Portrait;

            return (ps, po);
        }

        /// <summary>
        /// Each getter returns a new instance, so changing xmm or ymm on the result never affects
        /// the other presets.
        /// </summary>
        public static PlanPagina A4_Hor
        {
            get
            {
                // The pixel sizes correspond to 300 dpi, e.g. 297 mm / 25.4 × 300 ≈ 3508.
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A4",
                    orientation = PageOrientation.hor,
                    xp = 3508,
                    yp = 2480,
                    xmm = 297,
                    ymm = 210
                };

                return p;
            }

        }

        public static PlanPagina A4_Vert
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A4",
                    orientation = PageOrientation.vert,
                    xp = 2480,
                    yp = 3508,
                    xmm = 210,
                    ymm = 297
                };

                return p;
            }

        }

        public static PlanPagina A3_Hor
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A3",
                    orientation = PageOrientation.hor,
                    xp = 4961,
                    yp = 3508,
                    xmm = 420,
                    ymm = 297
                };

                return p;
            }

        }

        public static PlanPagina A3_Vert
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A3",
                    orientation = PageOrientation.vert,
                    xp = 3508,
                    yp = 4961,
                    xmm = 297,
                    ymm = 420
                };

                return p;
            }

        }

        public static PlanPagina A2_Hor
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A2",
                    orientation = PageOrientation.hor,
                    xp = 7016,
                    yp = 4960,
                    xmm = 594,
                    ymm = 420
                };

                return p;
            }

        }

        public static PlanPagina A2_Vert
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A2",
                    orientation = PageOrientation.vert,
                    xp = 4960,
                    yp = 7016,
                    xmm = 420,
                    ymm = 594
                };

                return p;
            }

        }

        public static PlanPagina A1_Hor
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A1",
                    orientation = PageOrientation.hor,
                    xp = 9933,
                    yp = 7016,
                    xmm = 841,
                    ymm = 594
                };

                return p;
            }

        }

        public static PlanPagina A1_Vert
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A1",
                    orientation = PageOrientation.vert,
                    xp = 7016,
                    yp = 9933,
                    xmm = 594,
                    ymm = 841
                };

                return p;
            }

        }

        public static PlanPagina A0_Hor
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A0",
                    orientation = PageOrientation.hor,
                    xp = 14043,
                    yp = 9933,
                    xmm = 1189,
                    ymm = 841
                };

                return p;
            }

        }

        public static PlanPagina A0_Vert
        {
            get
            {
                PlanPagina p = new PlanPagina()
                {
                    formaat = "A0",
                    orientation = PageOrientation.vert,
                    xp = 9933,
                    yp = 14043,
                    xmm = 841,
                    ymm = 1189
                };

                return p;
            }

        }
    }
}
