using ObriZa.Entities;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ObriZa.Diagnostics;
using ObriZa.LocalStorage;

namespace ObriZa
{
    public class PlanFile
    {
        private StringBuilder DATA;
        string ResourcesString;
        List<(string filename, ImageResource resource)> resourceLijst;

        public void FromPlan(PlanView p)
        {
            string JSONString = p.ToJSON();
            DATA = new StringBuilder();
            DATA.Append(JSONString);

            ResourcesString = "";

            resourceLijst = new List<(string filename, ImageResource resource)>();


            foreach (var r in p.imageResources.resources)
            {
                // Any format other than JPEG is stored with a .png name.
                string ext = r.Value.imgform == ImageFormat.Jpeg ? "jpg" : "png";
                string filename = r.Key + "." + ext;
                // Pictogram keys are kept without an extension. GetMemoryStream writes no file for
                // them, and on load they are fetched by id.
                if (r.Key.Contains("Pictogram")) filename = r.Key;

                // resources.txt holds one file name per line, with no trailing newline.
                if (ResourcesString != "") ResourcesString += "\n";
                ResourcesString += filename;

                resourceLijst.Add((filename, r.Value));
            }
        }

        /// <summary>
        /// Entries are matched by Name (the last path segment), not FullName. A missing entry gives
        /// "" and not an exception.
        /// </summary>
        public string ReadEntry(ZipArchive zip, string name)
        {
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                if (e.Name == name)
                {
                    using (var stream = e.Open())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Like ReadEntry but returns the raw, untouched bytes of an entry.
        /// </summary>
        public byte[] ReadEntryData(ZipArchive zip, string name)
        {
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                if (e.Name == name)
                {
                    using (var stream = e.Open())
                    {
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                }
            }

            // A missing entry gives an empty array.
            return new byte[0];
        }

        public PlanView ReadPlanFromData(byte[] input)
        {
            MemoryStream ms = new MemoryStream(input);
            return ReadPlanFromDataStream(ms);
        }

        /// <summary>
        /// Reads a plan archive: DATA.json, the resources.txt index, pictograms from local storage
        /// and the embedded image files.
        /// </summary>
        public PlanView ReadPlanFromDataStream(Stream input)
        {
            using (PerfMetrics.Measure("planfile.readstream.total"))
            {
            using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                DATA = new StringBuilder();

                string resourcesText;
                using (PerfMetrics.Measure("planfile.readstream.unzip.json"))
                {
                    DATA.Append(ReadEntry(archive, "DATA.json"));
                    resourcesText = ReadEntry(archive, "resources.txt");
                }

                string[] resourceLines = resourcesText.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                PerfMetrics.Observe("planfile.readstream.resource.count", resourceLines.Length);

                var pictogramIds = new List<string>();
                foreach (string line in resourceLines)
                {
                    if (line.Contains("Pictogram"))
                    {
                        // Drops the first 10 characters of the line to get the id. The match below
                        // also accepts the full line as an id.
                        pictogramIds.Add(line.Substring(10));
                    }
                }

                var pictograms = new List<Pictogram>();
                using (PerfMetrics.Measure("planfile.readstream.pictograms.fetch"))
                {
                    if (pictogramIds.Count > 0)
                    {
                        pictograms = PictogramService.GetPictogramsByIds(pictogramIds);
                    }
                }

                ImageResources imgRes = new ImageResources();

                using (PerfMetrics.Measure("planfile.readstream.unzip.images"))
                {
                    foreach (string res in resourceLines)
                    {
                        if (res.Contains("Pictogram"))
                        {
                            string pictogramId = res.Substring(10);
                            foreach (Pictogram p in pictograms)
                            {
                                if (p.Id == pictogramId || p.Id == res)
                                {
                                    imgRes.AddResourceFromPictogram(p);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            byte[] imgData = ReadEntryData(archive, res);
                            // The part before the first dot is used as the resource hash, e.g.
                            // "abc.png" gives "abc".
                            string hash = res.Split('.')[0];
                            imgRes.AddResourceFromData(res, imgData, hash);
                        }
                    }
                }

                PlanView p2;
                using (PerfMetrics.Measure("planfile.readstream.parse.planview"))
                {
                    // The plan is built while the archive is still open, after every image
                    // resource has been read.
                    p2 = new PlanView(DATA.ToString(), imgRes);
                }

                return p2;
            }
            }
        }





        public PlanView ReadFromFile(string filename = "")
        {
            DATA = null;

            using (FileStream input = System.IO.File.OpenRead(filename))
            {
                return ReadPlanFromDataStream(input);
            }
        }

        public MemoryStream GetMemoryStream()
        {
            MemoryStream returnMemStream = new MemoryStream();

            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive is what writes the central directory, so the stream is only complete once
            // this block ends.
            using (ZipArchive archive = new ZipArchive(returnMemStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                ZipArchiveEntry DATAEntry = archive.CreateEntry("DATA.json", CompressionLevel.Optimal);

                using (Stream entryStream = DATAEntry.Open())
                {
                    using (StreamWriter writer = new StreamWriter(entryStream))
                    {
                        writer.Write(DATA);
                    }
                }

                ZipArchiveEntry resEntry = archive.CreateEntry("resources.txt", CompressionLevel.Optimal);

                using (Stream entryStream = resEntry.Open())
                {
                    using (StreamWriter writer = new StreamWriter(entryStream))
                    {
                        writer.Write(ResourcesString);
                    }
                }

                // Pictograms are listed in resources.txt but have no file entry. Images are stored
                // without compression.
                foreach ((string filename, ImageResource resource) ttt in resourceLijst)
                {
                    if (!ttt.filename.Contains("Pictogram"))
                    {
                        ZipArchiveEntry resDataEntry = archive.CreateEntry(ttt.filename, CompressionLevel.NoCompression);

                        using (Stream entryStream = resDataEntry.Open())
                        {
                            using (BinaryWriter writer = new BinaryWriter(entryStream))
                            {
                                // Cached original bytes are written when present, so the image is
                                // not encoded again. Otherwise the image is encoded in its stored
                                // format.
                                byte[] bytes = ttt.resource.cachedFileBytes;
                                if (bytes == null)
                                {
                                    bytes = ImageResource.imageToByteArray(ttt.resource.image, ttt.resource.imgform);
                                }
                                writer.Write(bytes);
                            }
                        }
                    }
                }
            }

            return returnMemStream;
        }





        public byte[] GetByteArray()
        {
            MemoryStream input = GetMemoryStream();

            // ToArray returns the whole buffer no matter where the stream's position is.
            return input.ToArray();
        }

        public void SaveTo(string filename = "C:\\Temp\\test.zip")
        {
            MemoryStream input = GetMemoryStream();

            using (FileStream output = new FileStream(filename, FileMode.Create))
            {
                // The stream position sits at the end after writing, so it is moved back to the
                // start before copying.
                input.Seek(0, SeekOrigin.Begin);
                input.CopyTo(output);
            }
        }
    }
}
