// Stand-in for Microsoft PowerPoint's interop (Microsoft.Office.Interop.PowerPoint): only the
// types, members and enum values ConvertPPT uses. A presentation is the .pptx package: its slides
// are the p:sldId entries of ppt/presentation.xml, all of the size p:sldSz (EMU). Export writes
// blank pages of that size; a slide exports as a white picture.
// Limits: FreeformBuilder.AddNodes does nothing and its ConvertToShape returns a Shape attached to
// nothing, so ink strokes drawn as freeforms never reach the saved presentation.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpFixedFormatType
    {
        ppFixedFormatTypePDF = 2,
    }

    public enum PpFixedFormatIntent
    {
        ppFixedFormatIntentScreen = 1,
    }

    public enum PpPrintHandoutOrder
    {
        ppPrintHandoutVerticalFirst = 1,
    }

    public enum PpPrintOutputType
    {
        ppPrintOutputSlides = 1,
    }

    public enum PpPrintRangeType
    {
        ppPrintSlideRange = 4,
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsDefault = 11,
    }

    public class Application
    {
        public Application()
        {
            Presentations = new Presentations(this);
        }

        public Presentations Presentations { get; }

        /// <summary>Ends the instance; the stand-in runs no process, so there is nothing to end.</summary>
        public void Quit()
        {
        }
    }

    public class Presentations
    {
        private readonly Application application;

        internal Presentations(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Opens "path" or "path::openPassword::editPassword". Passwords are not checked: the
        /// stand-in opens no encrypted document, and an open one needs none.
        /// </summary>
        public Presentation Open(string fileName, MsoTriState readOnly, MsoTriState untitled, MsoTriState withWindow)
        {
            return new Presentation(fileName.Split(new[] { "::" }, StringSplitOptions.None)[0], application);
        }
    }

    public class Presentation
    {
        private readonly OfficePackage package;

        internal Presentation(string path, Application application)
        {
            Application = application;
            package = new OfficePackage(path);
            PageSetup.SlideWidth = (float)(package.Number("ppt/presentation.xml", "p:sldSz", "cx", 9144000) / 12700);
            PageSetup.SlideHeight = (float)(package.Number("ppt/presentation.xml", "p:sldSz", "cy", 6858000) / 12700);
            PageSetup.FirstSlideNumber = (int)package.Number("ppt/presentation.xml", "p:presentation", "firstSlideNum", 1);
            int count = package.Count("ppt/presentation.xml", "<p:sldId ");
            for (int i = 0; i < count; i++)
            {
                Slides.Add(new Slide(this));
            }
        }

        public Application Application { get; }
        public Slides Slides { get; } = new Slides();
        public PageSetup PageSetup { get; } = new PageSetup();
        public PrintOptions PrintOptions { get; } = new PrintOptions();

        /// <summary>Writes the slides of printRange (slide numbers from FirstSlideNumber) as a PDF.</summary>
        public void ExportAsFixedFormat(string path, PpFixedFormatType fixedFormatType, PpFixedFormatIntent intent, MsoTriState frameSlides,
            PpPrintHandoutOrder handoutOrder, PpPrintOutputType outputType, MsoTriState printHiddenSlides, PrintRange printRange,
            PpPrintRangeType rangeType, string slideShowName, bool includeDocProperties, bool keepIRM, bool docStructureTags,
            bool bitmapMissingFonts, bool useISO19005_1, object externalExporter)
        {
            int first = printRange.Start - PageSetup.FirstSlideNumber + 1;
            int last = printRange.End - PageSetup.FirstSlideNumber + 1;
            if (first < 1 || last > Slides.Count || last < first)
            {
                throw new ArgumentOutOfRangeException(nameof(printRange));
            }
            FixedFormat.WritePdf(path, last - first + 1, PageSetup.SlideWidth, PageSetup.SlideHeight);
        }

        public void SaveAs(string fileName, PpSaveAsFileType fileFormat, MsoTriState embedTrueTypeFonts)
        {
            package.Save(fileName);
        }

        public void Close()
        {
        }

        internal void AddPicture(string fileName)
        {
            package.AddFile("ppt/media", fileName);
        }
    }

    public class Slides
    {
        private readonly List<Slide> slides = new List<Slide>();

        public int Count
        {
            get
            {
                return slides.Count;
            }
        }

        /// <summary>1-based, as in PowerPoint.</summary>
        public Slide this[int index]
        {
            get
            {
                return slides[index - 1];
            }
        }

        internal void Add(Slide slide)
        {
            slides.Add(slide);
        }
    }

    public class Slide
    {
        private readonly Presentation presentation;

        internal Slide(Presentation presentation)
        {
            this.presentation = presentation;
            Shapes = new Shapes(presentation);
        }

        public Shapes Shapes { get; }

        /// <summary>Writes the slide as a white width x height picture. The stand-in writes BMP data
        /// whatever the filter; image readers tell the format from the data.</summary>
        public void Export(string fileName, string filterName, int scaleWidth, int scaleHeight)
        {
            int stride = (scaleWidth * 3 + 3) & ~3;
            byte[] bmp = new byte[54 + stride * scaleHeight];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(54).CopyTo(bmp, 10);
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(scaleWidth).CopyTo(bmp, 18);
            BitConverter.GetBytes(scaleHeight).CopyTo(bmp, 22);
            BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
            BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
            for (int i = 54; i < bmp.Length; i++)
            {
                bmp[i] = 0xFF;
            }
            File.WriteAllBytes(fileName, bmp);
        }
    }

    public class PageSetup
    {
        public float SlideWidth { get; set; }
        public float SlideHeight { get; set; }
        public int FirstSlideNumber { get; set; }
    }

    public class PrintOptions
    {
        public PrintRanges Ranges { get; } = new PrintRanges();
    }

    public class PrintRanges
    {
        public PrintRange Add(int start, int end)
        {
            return new PrintRange { Start = start, End = end };
        }

        public void ClearAll()
        {
        }
    }

    public class PrintRange
    {
        internal int Start;
        internal int End;
    }

    public class Shapes
    {
        private readonly Presentation presentation;

        internal Shapes(Presentation presentation)
        {
            this.presentation = presentation;
        }

        /// <summary>Embeds the picture file in the package.</summary>
        public Shape AddPicture(string fileName, MsoTriState linkToFile, MsoTriState saveWithDocument, float left, float top, float width, float height)
        {
            presentation.AddPicture(fileName);
            return new Shape();
        }

        public FreeformBuilder BuildFreeform(MsoEditingType editingType, float x1, float y1)
        {
            return new FreeformBuilder();
        }
    }

    public class FreeformBuilder
    {
        public void AddNodes(MsoSegmentType segmentType, MsoEditingType editingType, float x1, float y1, float x2, float y2, float x3, float y3)
        {
        }

        public Shape ConvertToShape()
        {
            return new Shape();
        }
    }

    public class Shape
    {
        public LineFormat Line { get; } = new LineFormat();
        public FillFormat Fill { get; } = new FillFormat();
    }

    public class LineFormat
    {
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public float Weight { get; set; }
    }

    public class ColorFormat
    {
        public int RGB { get; set; }
    }

    public class FillFormat
    {
        public float Transparency { get; set; }
    }
}
