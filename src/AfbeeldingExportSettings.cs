namespace ObriZa
{
    /// <summary>Settings of an image export of the drawing (PlanView.GetImage).</summary>
    public class AfbeeldingExportSettings
    {
        /// <summary>Pixels of the longer side of the exported image.</summary>
        public int maxResolutie = 2000;
    }
}
