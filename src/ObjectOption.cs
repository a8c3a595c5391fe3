/*
 * Supplies the item data and the template choice for an options list. OptionTemplateSelector asks
 * its provider for the current option-set name and picks the single-slot template for
 * "curvePreset", and the three-slot template otherwise. Each ObjectOption holds three tags. A tag
 * equal to the empty string hides its slot; otherwise the matching image property loads an icon
 * resource through FetchImage. FetchImage's fallback name uses a prefix taken from curPlan.
 * OptionMenuItem pairs a header with a tag.
 */
using ObriZa;
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using static ObriZa.AppResourceManager;

namespace ObriZa
{
    public class OptionTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ThreeSlotTemplate { get; set; }
        public DataTemplate SingleSlotTemplate { get; set; }

        public Func<string> OptionsSetProvider { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A missing provider gives null here, which falls through to the three-slot template.
            var optionsSet = OptionsSetProvider?.Invoke();

            if (optionsSet == "curvePreset")
                return SingleSlotTemplate ?? base.SelectTemplate(item, container);

            return ThreeSlotTemplate ?? base.SelectTemplate(item, container);
        }
    }

    public class ObjectOption
    {
        /// <summary>
        /// Supplies the layer prefix for icon lookups; while it is null, FetchImage uses "BT_".
        /// </summary>
        public PlanView? curPlan;

        public string title { get; set; }
        public string tagRWA { get; set; }
        public string tagGemengd { get; set; }
        public string tagDWA { get; set; }
        public int itemSize = 35;

        public Visibility GemengdVisibility
        {
            get
            {
                // Only the exact empty string hides the slot; a null tag still counts as visible.
                if (tagGemengd == "")
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility RWAVisibility
        {
            get
            {
                if (tagRWA == "")
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility DWAVisibility
        {
            get
            {
                if (tagDWA == "")
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public int ItemSize
        {
            get
            {
                return itemSize;
            }
            set
            {

            }
        }

        public ObjectOption(string title, string tagRWA, string tagGemengd, string tagDWA)
        {

            this.title = title;
            this.tagRWA = tagRWA;
            this.tagGemengd = tagGemengd;
            this.tagDWA = tagDWA;
        }

        private string GetTagPrepend()
        {
            if (curPlan == null)
            {
                return "BT_";
            }

            return curPlan.GetCurLayerPrepend();
        }

        public BitmapImage? FetchImage(string tag)
        {
            string outputTag = "";
            // For tag "Wall" with no plan, the lookup tries icons/Wall.png and then
            // icons/BT_Wall.png; the unprefixed name wins when both exist.
            string testTag = "icons/" + tag + ".png";
            string testTag2 = "icons/" + GetTagPrepend() + tag + ".png";

            // Spaces are escaped only for the existence check; the pack URI below is built from
            // the unescaped path.
            if (ResourceExists(testTag.Replace(" ", "%20")))
            {
                outputTag = testTag;
            }
            else if (ResourceExists(testTag2.Replace(" ", "%20")))
            {
                outputTag = testTag2;
            }

            if (outputTag != "")
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri("pack://application:,,,/" + outputTag, UriKind.Absolute);
                image.EndInit();
                return image;
            }

            // When neither candidate exists, the slot gets no image.
            return null;
        }

        public BitmapImage? RWAImage
        {
            get
            {
                // Each read builds a new BitmapImage, so the resource lookup repeats on every
                // read.
                return FetchImage(tagRWA);
            }
            set { }
        }

        public BitmapImage? GemengdImage
        {
            get
            {
                return FetchImage(tagGemengd);
            }
            set { }
        }

        public BitmapImage? DWAImage
        {
            get
            {
                return FetchImage(tagDWA);
            }
            set { }
        }

    }

    public class OptionMenuItem
    {
        public string Header { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
    }
}
