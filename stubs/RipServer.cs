using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Stubs
{
    /// <summary>
    /// Plain stand-in for the RIP server (ripServerUri), a device that can't be had here. Per print
    /// unit it keeps a RIP queue and a print queue; each status call moves the work one step, so a
    /// program polling it sees its files ripped, its layout printed and a cut item reach the cutter
    /// unit.
    /// </summary>
    public class RipServer : StubServer
    {
        private class Item
        {
            public int Index;
            public bool Layout;
            public int Output;
            public string SourceFile;
            public double Width;
            public double Height;
        }

        private readonly string hot_folder;
        private readonly string cutter_unit;
        private readonly double roll_width;
        private readonly Dictionary<string, List<Item>> rip_queues = new Dictionary<string, List<Item>>();
        private readonly Dictionary<string, List<Item>> print_queues = new Dictionary<string, List<Item>>();
        private int next_index = 1;

        public RipServer(string hot_folder, string cutter_unit, double roll_width)
        {
            this.hot_folder = hot_folder;
            this.cutter_unit = cutter_unit;
            this.roll_width = roll_width;
        }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string unit = request.QueryString["PRINTUNIT"];
            switch (request.Url.AbsolutePath.Trim('/'))
            {
                case "xmlSubmission.dyn":
                    string xml = request.HttpMethod == "POST" ? Encoding.UTF8.GetString(ReadBody(request)) : Uri.UnescapeDataString(request.Url.Query.TrimStart('?'));
                    XDocument submission;
                    try
                    {
                        submission = XDocument.Parse(xml);
                    }
                    catch (Exception)
                    {
                        Reply(context, 400, "<RESULT>Bad XML</RESULT>", "text/xml");
                        return;
                    }
                    Submit(submission.Root);
                    Reply(context, 200, "<RESULT>OK</RESULT>", "text/xml");
                    return;
                case "xmlQueueStatus.dyn":
                    Step(unit);
                    var status = new XElement("WASATCH",
                        new XElement("RIPQUEUE", Queue(rip_queues, unit).Select(Describe)),
                        new XElement("PRINTQUEUE", Queue(print_queues, unit).Select(Describe)));
                    Reply(context, 200, status.ToString(), "text/xml");
                    return;
                case "printQueueLayout.dyn":
                    Reply(context, 200, Nest(unit).ToString(), "text/xml");
                    return;
            }
            Reply(context, 404, "", "text/plain");
        }

        private void Submit(XElement root)
        {
            string unit = (string)root.Element("PRINTUNIT");
            foreach (var clear in root.Descendants("CLEARPRINTQUEUE"))
            {
                Queue(print_queues, (string)clear.Attribute("PRINTUNIT")).Clear();
            }
            foreach (var delete in root.Descendants("DELETE"))
            {
                Queue(print_queues, (string)delete.Attribute("printunit")).RemoveAll(i => i.Index.ToString() == (string)delete.Attribute("index"));
            }
            foreach (var print in root.Elements("PRINTQUEUE"))
            {
                var item = Queue(print_queues, unit).FirstOrDefault(i => i.Index.ToString() == (string)print.Element("INDEX"));
                if (item != null)
                {
                    item.Output = 1;
                    if (print.Element("DELETEAFTERPRINT") != null)
                    {
                        Queue(print_queues, unit).Remove(item);
                    }
                }
            }
            if (root.Element("LAYOUT") != null)
            {
                Queue(print_queues, unit).Add(new Item { Index = next_index++, Layout = true });
            }
            foreach (var file in root.Descendants("FILE"))
            {
                string path = Path.Combine(hot_folder, Path.GetFileName(file.Value));
                if (File.Exists(path))
                {
                    var size = ImageSizeInInches(path);
                    Queue(rip_queues, unit).Add(new Item { Index = next_index++, SourceFile = path, Width = size[0], Height = size[1] });
                }
            }
        }

        /// <summary>
        /// Rips everything waiting; else prints the unit's unprinted layouts, each sending one cut
        /// item to the cutter unit.
        /// </summary>
        private void Step(string unit)
        {
            var rip_queue = Queue(rip_queues, unit);
            if (rip_queue.Count > 0)
            {
                Queue(print_queues, unit).AddRange(rip_queue);
                rip_queue.Clear();
                return;
            }
            foreach (var layout in Queue(print_queues, unit).Where(i => i.Layout && i.Output == 0).ToList())
            {
                layout.Output = 1;
                Queue(print_queues, cutter_unit).Add(new Item { Index = next_index++, SourceFile = string.Format("layout{0}.plt", layout.Index) });
            }
        }

        /// <summary>
        /// The unit's design items placed row by row across the roll, with 0.25" between them.
        /// </summary>
        private XElement Nest(string unit)
        {
            var layout = new XElement("LAYOUT", new XAttribute("NOTES", ""));
            double x = 0, y = 0, row_height = 0, bottom = 0;
            foreach (var item in Queue(print_queues, unit).Where(i => !i.Layout))
            {
                if (x > 0 && x + item.Width > roll_width)
                {
                    x = 0;
                    y += row_height + 0.25;
                    row_height = 0;
                }
                layout.Add(new XElement("PRT",
                    new XAttribute("WIDTH", Inches(item.Width)), new XAttribute("HEIGHT", Inches(item.Height)),
                    new XAttribute("XPOSITION", Inches(x)), new XAttribute("YPOSITION", Inches(y)), "w" + item.Index));
                x += item.Width + 0.25;
                row_height = Math.Max(row_height, item.Height);
                bottom = Math.Max(bottom, y + item.Height);
            }
            layout.Add(new XAttribute("height", Inches(bottom)));
            return new XElement("WASATCH", new XAttribute("ACTION", "JOB"), new XElement("PRINTUNIT", unit), layout);
        }

        /// <summary>
        /// Width and height of a PNG from its IHDR chunk, at the pHYs resolution when there is one
        /// and 300 DPI otherwise.
        /// </summary>
        private static double[] ImageSizeInInches(string path)
        {
            byte[] png = File.ReadAllBytes(path);
            if (png.Length < 24 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
            {
                return new double[] { 1, 1 };
            }
            double dots_per_inch = 300;
            for (int position = 8; position + 8 <= png.Length; position += BigEndian(png, position) + 12)
            {
                if (Encoding.ASCII.GetString(png, position + 4, 4) == "pHYs" && png[position + 16] == 1)
                {
                    dots_per_inch = BigEndian(png, position + 8) * 0.0254;
                }
            }
            return new[] { BigEndian(png, 16) / dots_per_inch, BigEndian(png, 20) / dots_per_inch };
        }

        private static int BigEndian(byte[] bytes, int position)
        {
            return (bytes[position] << 24) | (bytes[position + 1] << 16) | (bytes[position + 2] << 8) | bytes[position + 3];
        }

        private static string Inches(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static XElement Describe(Item item)
        {
            return new XElement("ITEM",
                new XAttribute("index", item.Index), new XAttribute("layout", item.Layout ? "true" : "false"),
                new XAttribute("output", item.Output), new XAttribute("sourcefile", item.SourceFile ?? ""));
        }

        private static List<Item> Queue(Dictionary<string, List<Item>> queues, string unit)
        {
            unit = unit ?? "1";
            if (!queues.ContainsKey(unit))
            {
                queues[unit] = new List<Item>();
            }
            return queues[unit];
        }
    }
}
