/*
 * Provides a dialog that yields a signature image as bytes in Signature, either drawn on an ink
 * canvas, picked from a .jpg or .png file, or dropped onto the canvas. The constructor chooses
 * between drawing mode and viewing mode depending on whether an existing image is passed. Saving a
 * drawing crops the strokes to their combined bounds and encodes them as PNG. Files are loaded as
 * raw bytes, while dropped metafiles are re-encoded to PNG first. Each success path sets Signature
 * before setting DialogResult to true, which closes the window.
 */
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ObriZa;

public partial class WSign : Window
{
    public byte[] Signature { get; set; }
    public byte[] ExistingSignature { get; set; }
    /// <summary>
    /// A null argument opens the empty drawing canvas; otherwise the given bytes are shown
    /// read-only until the user clears them.
    /// </summary>
    public WSign(byte[] existingSignatureImage)
    {
        InitializeComponent();
        if (existingSignatureImage == null)
        {
            ShowDrawingControls();
        }
        else
        {
            ShowViewingControls();
            RenderProvidedSignature(existingSignatureImage);
        }
    }

    private void RenderProvidedSignature(byte[] existingSignatureImage)
    {
        BitmapImage bmp = new BitmapImage();
        using (MemoryStream ms = new MemoryStream(existingSignatureImage))
        {
            bmp.BeginInit();
            // OnLoad makes the bitmap decode all data during EndInit, so the stream can be
            // disposed right after.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
        }

        existingSignature.Source = bmp;
    }

    private void ShowDrawingControls()
    {
        signatureCanvas.Visibility = Visibility.Visible;
        existingSignature.Visibility = Visibility.Collapsed;
        cancelButton.Visibility = Visibility.Visible;
        clearButton.Visibility = Visibility.Visible;
        saveButton.Visibility = Visibility.Visible;
    }

    private void ShowViewingControls()
    {
        signatureCanvas.Visibility = Visibility.Collapsed;
        existingSignature.Visibility = Visibility.Visible;
        cancelButton.Visibility = Visibility.Collapsed;
        // Clear stays visible so the user can discard the shown image and switch to drawing.
        clearButton.Visibility = Visibility.Visible;
        saveButton.Visibility = Visibility.Collapsed;
    }


    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // No strokes means Signature is null, yet the dialog still reports success.
        if (signatureCanvas.Strokes.Count <= 0)
        {
            // empty signature
            this.Signature = null;
            DialogResult = true;
            return;
        }

        var bounds = signatureCanvas.Strokes[0].GetBounds();
        // Starting from the first stroke's box is safe because the loop visits that stroke again.
        // After the loop, "bottom" holds the smallest y (the visual top) and "top" holds the
        // largest y, so the names are the reverse of their screen meaning.
        double left = bounds.Left, right = bounds.Right, bottom = bounds.Bottom, top = bounds.Top;

        foreach (var stroke in signatureCanvas.Strokes)
        {
            var strokeBounds = stroke.GetBounds();
            if (strokeBounds.Left < left) left = strokeBounds.Left;
            if (strokeBounds.Right > right) right = strokeBounds.Right;
            if (strokeBounds.Bottom > top) top = strokeBounds.Bottom;
            if (strokeBounds.Top < bottom) bottom = strokeBounds.Top;
        }

        var contentBounds = new Rect(left, bottom, right - left, top - bottom);

        var visual = new DrawingVisual();
        var drawingContext = visual.RenderOpen();
        // Shifts the strokes so the top-left of their union lands at the origin; for example,
        // strokes spanning x 40 to 240 end up drawn at x 0 to 200.
        drawingContext.PushTransform(new TranslateTransform(-contentBounds.X, -contentBounds.Y));
        // The transparent rectangle makes the drawing cover the whole cropped area.
        drawingContext.DrawRectangle(Brushes.Transparent, null, contentBounds);
        signatureCanvas.Strokes.Draw(drawingContext);
        drawingContext.Close();

        // At 96 dpi one device-independent unit is one pixel, and the int casts truncate, so a
        // width of 199.7 yields 199 pixels.
        var bitmap = new RenderTargetBitmap(
            (int)contentBounds.Width,
            (int)contentBounds.Height,
            96, 96,
            PixelFormats.Default);
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var memoryStream = new MemoryStream())
        {
            encoder.Save(memoryStream);
           
            byte[] imageBytes = memoryStream.ToArray();
            
            this.Signature = imageBytes;
            DialogResult = true;
        }
    }

    private void cancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void clearButton_Click(object sender, RoutedEventArgs e)
    {
        this.signatureCanvas.Strokes.Clear();
        this.ShowDrawingControls();
    }

    private void optionsButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = this.FindResource("cmButton") as ContextMenu;
        menu.PlacementTarget = sender as Button;
        menu.IsOpen = true;
    }

    private void pickImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog();
        dlg.Filter = "Alle ondersteunde formaten (*.jpg;*.png)|*.jpg;*.png" + "|Afbeeldingen (*.jpg;*.png)|*.jpg;*.png" +
                     "|JPEG (*.jpg)|*.jpg" + "|PNG file (*.png)|*.png";
        dlg.RestoreDirectory = true;
        // The chosen file's bytes are stored unchanged, without re-encoding, and the dialog closes
        // at once.
        if (dlg.ShowDialog() == true)
        {
            LoadFromImageWithPath(dlg.FileName);
            DialogResult = true;
        }
    }

    private void LoadFromImageWithPath(string filepath)
    {
        var data = File.ReadAllBytes(filepath);
        this.ShowViewingControls();

        RenderProvidedSignature(data);
        // Signature holds exactly the file's bytes, whether JPEG or PNG.
        this.Signature = data;
    }

    /// <summary>
    /// Always encodes as PNG, whatever format the source image had.
    /// </summary>
    public byte[] ImageToByteArray(System.Drawing.Image imageIn)
    {
        using (var ms = new MemoryStream())
        {
            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
    }
    private void LoadFromImage(System.Drawing.Image image)
    {
        var data = ImageToByteArray(image);
        this.ShowViewingControls();
        RenderProvidedSignature(data);
        this.Signature = data;
    }

    private void saveToImage_Click(object sender, RoutedEventArgs e)
    {
    }

    private static System.Drawing.Imaging.Metafile GetMetafile(System.Windows.IDataObject obj)
    {
        // The WPF data object is cast to the COM interface so its formats can be listed directly.
        System.Runtime.InteropServices.ComTypes.IDataObject objIData = (System.Runtime.InteropServices.ComTypes.IDataObject)obj;
        IEnumFORMATETC formatEnum = objIData.EnumFormatEtc(DATADIR.DATADIR_GET);
        int[] formatSupported = new int[1];
        FORMATETC[] formats = new FORMATETC[1];
        // Reads formats one at a time; the loop ends when Next returns non-zero or fetches
        // nothing.
        while (formatEnum.Next(1, formats, formatSupported) == 0 && formatSupported[0] == 1)
        {
            FORMATETC format = formats[0];
            if (DataFormats.GetDataFormat(format.cfFormat).Name == "EnhancedMetafile")
            {
                STGMEDIUM medium;
                objIData.GetData(ref format, out medium);
                // The medium's union member is passed as the metafile handle, and true gives the
                // Metafile ownership of it, so it is deleted on dispose.
                return new System.Drawing.Imaging.Metafile(medium.unionmember, true);
            }
        }
        return null;
    }

    private void signatureCanvas_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Only the first dropped file is checked, and the lower-casing lets ".JPG" or ".PNG"
            // pass as well.
            string extension = Path.GetExtension(files[0]).ToLowerInvariant();
            if (extension != ".jpg" && extension != ".png")
            {
                MessageBox.Show("Onbekende drag&drop");
                return;
            }
            LoadFromImageWithPath(files[0]);
            DialogResult = true;
        }
        else if ((e.Data.GetDataPresent(DataFormats.EnhancedMetafile) &&
                  (e.Data.GetDataPresent(DataFormats.MetafilePicture))))
        {
            var i = GetMetafile(e.Data);
         
            LoadFromImage(i);
            DialogResult = true;
        }
        else
        {
            MessageBox.Show("Onbekende drag&drop");
        }
    }
}
