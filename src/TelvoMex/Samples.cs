/*
 * Holds test results, where each Sample has a point table per channel and a state per channel, and
 * reads and writes them to files. SampleCollection picks a serializer by the file extension. The
 * serializer loads into its own Samples list, which the collection then copies into Instances.
 * Smooth recomputes each point's Y from RawY through AlgorithmManager and derives each channel's
 * state and threshold time from it. The CSV serializer writes key lines and a point table per
 * sample, ending each block with a blank line; the LPD serializer stores the whole list as JSON
 * passed through Encrypter.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelvoMex
{
    public class Point
    {
        /// <summary>
        /// Smooth multiplies X by Sample.Time to get the seconds from start to the threshold point.
        /// </summary>
        public double X { get; set; }                   // index of the point
        public double Y { get; set; }                   // smoothed value
        public double RawY { get; set; }                // value the device measured
    }

    public enum SampleState
    {
        /// <summary>
        /// Values are numbered from 0 in declaration order. CSV files store the names and JSON
        /// stores the numbers by Newtonsoft's default, so renaming a member breaks reading old CSV
        /// files and inserting one shifts the numbers that old JSON holds.
        /// </summary>
        None = 0,
        Negative,
        Positive,
        Valid,
        Invalid,
        Unknown,
        IPC_Valid,
        IPC_Invalid,
        IPC_Unknown
    }

    public enum SampleStatus
    {
        /// <summary>
        /// As with SampleState, the CSV files hold the names and JSON holds the numbers, so
        /// renaming or reordering members changes what older files read back as.
        /// </summary>
        Completed = 0,
        Progress,
        Cancelled,
        Error
    }

    // One test of four channels
    [Serializable]
    public class Sample
    {
        public const int CHANNELS = 4;
        /// <summary>
        /// This is the default for Time. With it, the point at X = 6 lies 180 seconds from the
        /// start.
        /// </summary>
        public const double POINT_SECONDS = 30;         // the device takes two points a minute

        public string Id { get; set; }                  // device uid
        public string Barcode { get; set; }             // cartridge (assay) id
        public string User { get; set; }
        public DateTime? DateTimeStart { get; set; }
        public double Time { get; set; }                // seconds from one point to the next
        public double Threshold { get; set; }
        public SampleState[] States { get; set; }
        public string[] Channels { get; set; }          // channel names
        /// <summary>
        /// Smooth stores an offset from DateTimeOffset.MinValue. The time since start is therefore
        /// the value minus MinValue, not a calendar date.
        /// </summary>
        public DateTimeOffset?[] ThresholdTimes { get; set; }   // time from start to the threshold
        public SampleStatus Status { get; set; }
        public Point[,] Points { get; set; }            // [point, channel]

        public Sample()
        {
            Time = POINT_SECONDS;
            States = new SampleState[CHANNELS];
            Channels = new string[CHANNELS];
            ThresholdTimes = new DateTimeOffset?[CHANNELS];
            // Starts as an empty table with four channel columns. CSV loading uses this second
            // dimension to know how many channels to read.
            Points = new Point[0, CHANNELS];
        }
    }

    public interface ISampleSerializer
    {
        List<Sample> Samples { get; }
        bool Serialize(string path, List<Sample> samples);
        bool Deserialize(string path);
    }

    /// <summary>
    /// The samples the program works on, and their result files: FilePath's extension picks the
    /// serializer (".csv" plain text, ".lpd" encrypted JSON).
    /// </summary>
    public class SampleCollection
    {
        public string FilePath { get; set; }
        public List<Sample> Instances { get; private set; }
        /// <summary>
        /// Keys are lower-case extensions with the dot, matching what Deserialize and Serialize
        /// look up after ToLowerInvariant.
        /// </summary>
        public Dictionary<string, ISampleSerializer> _serializers;

        public SampleCollection()
        {
            FilePath = "";
            Instances = new List<Sample>();
            _serializers = new Dictionary<string, ISampleSerializer>
            {
                { CsvSampleSerializer.EXTENSION, new CsvSampleSerializer() },
                { LpdSampleSerializer.EXTENSION, new LpdSampleSerializer() }
            };
        }

        public void Clear()
        {
            Instances.Clear();
        }

        public void Add(Sample sample)
        {
            Instances.Add(sample);
        }

        // Loads FilePath into its serializer's Samples and into Instances
        public bool Deserialize()
        {
            ISampleSerializer serializer;
            // The extension is lower-cased, so "RESULT.CSV" still finds the CSV serializer. A path
            // without a known extension returns false before any file is touched.
            if (!_serializers.TryGetValue(Path.GetExtension(FilePath).ToLowerInvariant(), out serializer))
            {
                return false;
            }
            if (!serializer.Deserialize(FilePath))
            {
                return false;
            }
            // Copies into a new list, so later Add or Clear on Instances leaves the serializer's
            // own Samples as they were loaded.
            Instances = new List<Sample>(serializer.Samples);
            return true;
        }

        // Writes Instances to FilePath
        public bool Serialize()
        {
            ISampleSerializer serializer;
            if (!_serializers.TryGetValue(Path.GetExtension(FilePath).ToLowerInvariant(), out serializer))
            {
                return false;
            }
            // Both serializers return true after writing. A write that fails throws out of this
            // call rather than returning false.
            return serializer.Serialize(FilePath, Instances);
        }

        /// <summary>
        /// Computes every point's Y from RawY with the algorithm (AlgorithmManager.AlgoType), then
        /// each channel's state: Positive with the time of the first point whose Y reaches
        /// Threshold, Negative when none does (None without points).
        /// </summary>
        public void Smooth(int algorithm)
        {
            foreach (Sample sample in Instances)
            {
                int cnt = sample.Points.GetLength(0);
                int channels = sample.Points.GetLength(1);
                // There are always at least four states, even when the table has fewer channel
                // columns. States past the last channel stay None (0).
                sample.States = new SampleState[Math.Max(channels, Sample.CHANNELS)];
                // Fresh arrays drop the states and times of an earlier call, so calling Smooth
                // again with another algorithm gives results for that algorithm alone.
                sample.ThresholdTimes = new DateTimeOffset?[sample.States.Length];
                for (int c = 0; c < channels; c++)
                {
                    double[] raw = new double[cnt];
                    for (int i = 0; i < cnt; i++)
                    {
                        // A null point counts as 0 in the curve handed to the algorithm.
                        raw[i] = sample.Points[i, c] != null ? sample.Points[i, c].RawY : 0;
                    }
                    // Apply works on the whole channel at once. Y is relative to the mean of the
                    // first four values, so Threshold is compared with the rise above the starting
                    // level, not with RawY.
                    double[] y = AlgorithmManager.Apply(algorithm, raw);

                    // Only a Negative channel can turn Positive below, so just the first point
                    // reaching Threshold sets the state and time.
                    sample.States[c] = cnt > 0 ? SampleState.Negative : SampleState.None;
                    for (int i = 0; i < cnt; i++)
                    {
                        if (sample.Points[i, c] == null)
                        {
                            // Null cells are filled so that every cell has a Y after smoothing.
                            // The filled point's X equals its row.
                            sample.Points[i, c] = new Point() { X = i, RawY = 0 };
                        }
                        sample.Points[i, c].Y = y[i];
                        if (sample.States[c] == SampleState.Negative && y[i] >= sample.Threshold)
                        {
                            sample.States[c] = SampleState.Positive;
                            // Example: with Time 30 and the first crossing at X = 8, the stored
                            // value is MinValue plus 240 seconds.
                            sample.ThresholdTimes[c] = DateTimeOffset.MinValue.AddSeconds(sample.Points[i, c].X * sample.Time);
                        }
                    }
                }
            }
        }
    }

    // Result file of one sample a block: "Key,value" lines, then a row a point
    public class CsvSampleSerializer : ISampleSerializer
    {
        /// <summary>
        /// SampleCollection uses this as its dictionary key, so it must stay lower-case with the
        /// dot.
        /// </summary>
        public const string EXTENSION = ".csv";
        /// <summary>
        /// The line starting with this key is the point table header. It switches the reader from
        /// key lines to point rows.
        /// </summary>
        const string POINTS = "X";

        public List<Sample> Samples { get; private set; }

        public CsvSampleSerializer()
        {
            Samples = new List<Sample>();
        }

        public bool Serialize(string path, List<Sample> samples)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Sample s in samples)
            {
                // The channel count of the table comes from the second dimension of Points, not
                // from the lengths of Channels or States.
                int channels = s.Points.GetLength(1);
                Line(sb, "Id", s.Id);
                Line(sb, "Barcode", s.Barcode);
                Line(sb, "User", s.User);
                // The round-trip "o" format with invariant culture lets Deserialize parse the
                // value back with RoundtripKind on any machine culture.
                Line(sb, "DateTimeStart", s.DateTimeStart.HasValue ? s.DateTimeStart.Value.ToString("o", CultureInfo.InvariantCulture) : "");
                Line(sb, "Time", Num(s.Time));
                Line(sb, "Threshold", Num(s.Threshold));
                Line(sb, "Status", s.Status.ToString());
                // Each array element becomes its own field after the key, and null names are
                // written as empty fields.
                Line(sb, "Channels", Array.ConvertAll(s.Channels ?? new string[0], n => n ?? ""));
                Line(sb, "States", Array.ConvertAll(s.States ?? new SampleState[0], st => st.ToString()));
                Line(sb, "ThresholdTimes", Array.ConvertAll(s.ThresholdTimes ?? new DateTimeOffset?[0], t => t.HasValue ? t.Value.ToString("o", CultureInfo.InvariantCulture) : ""));
                // For 4 channels the header is X,Y1,Y2,Y3,Y4,RawY1,RawY2,RawY3,RawY4: all Y
                // columns first, then all RawY columns, the layout Finish reads back.
                string[] header = new string[1 + 2 * channels];
                header[0] = POINTS;
                for (int c = 0; c < channels; c++)
                {
                    header[1 + c] = "Y" + (c + 1);
                    header[1 + channels + c] = "RawY" + (c + 1);
                }
                sb.AppendLine(string.Join(",", header));
                for (int i = 0; i < s.Points.GetLength(0); i++)
                {
                    string[] row = new string[1 + 2 * channels];
                    for (int c = 0; c < channels; c++)
                    {
                        // A null point is written with its row index as X and zeros for Y and
                        // RawY.
                        Point p = s.Points[i, c] ?? new Point() { X = i };
                        row[0] = Num(p.X);
                        row[1 + c] = Num(p.Y);
                        row[1 + channels + c] = Num(p.RawY);
                    }
                    sb.AppendLine(string.Join(",", row));
                }
                // The blank line ends the block, and Deserialize relies on it to separate samples.
                sb.AppendLine();
            }
            File.WriteAllText(path, sb.ToString());
            return true;
        }

        public bool Deserialize(string path)
        {
            // Cleared first so that a failed load leaves no samples from an earlier call.
            Samples.Clear();
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                Sample s = null;
                List<string[]> rows = null;
                foreach (string line in File.ReadAllLines(path))
                {
                    // A blank or whitespace-only line closes the current sample. Further blank
                    // lines in a row do nothing, because Finish returns on null.
                    if (line.Trim() == "")
                    {
                        Finish(s, rows);
                        s = null;
                        rows = null;
                        continue;
                    }
                    string[] f = Split(line);
                    // After the header, every non-blank line is a point row until the next blank
                    // line.
                    if (rows != null)
                    {
                        rows.Add(f);
                        continue;
                    }
                    if (s == null)
                    {
                        s = new Sample();
                    }
                    // These are the fields after the key. Single-value keys use the first of them,
                    // so "Time,30" gives 30.
                    string[] values = new string[f.Length - 1];
                    Array.Copy(f, 1, values, 0, values.Length);
                    string value = values.Length > 0 ? values[0] : "";
                    switch (f[0])
                    {
                        case "Id": s.Id = value; break;
                        case "Barcode": s.Barcode = value; break;
                        case "User": s.User = value; break;
                        case "DateTimeStart": s.DateTimeStart = value == "" ? (DateTime?)null : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); break;
                        case "Time": s.Time = double.Parse(value, CultureInfo.InvariantCulture); break;
                        case "Threshold": s.Threshold = double.Parse(value, CultureInfo.InvariantCulture); break;
                        case "Status": s.Status = (SampleStatus)Enum.Parse(typeof(SampleStatus), value); break;
                        case "Channels": s.Channels = values; break;
                        case "States": s.States = Array.ConvertAll(values, v => (SampleState)Enum.Parse(typeof(SampleState), v)); break;
                        case "ThresholdTimes": s.ThresholdTimes = Array.ConvertAll(values, v => v == "" ? (DateTimeOffset?)null : DateTimeOffset.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)); break;
                        // The header's field count gives the channels: 9 fields give (9 − 1) / 2 =
                        // 4. Points gets zero rows here, and Finish rebuilds it once all rows are
                        // read.
                        case POINTS: rows = new List<string[]>(); s.Points = new Point[0, (f.Length - 1) / 2]; break;
                        // An unknown key fails the whole file, the same as a parse error in any
                        // field.
                        default: throw new FormatException("Unknown field " + f[0]);
                    }
                }
                // Finishes the last block, which may end without a blank line.
                Finish(s, rows);
            }
            catch (Exception)
            {
                Samples.Clear();
                return false;
            }
            // A file that parses but holds no sample counts as a failed load.
            return Samples.Count > 0;
        }

        void Finish(Sample s, List<string[]> rows)
        {
            if (s == null)
            {
                return;
            }
            if (rows == null)
            {
                // A block of key lines without a point header fails the whole load through the
                // catch in Deserialize.
                throw new FormatException("No points");
            }
            int channels = s.Points.GetLength(1);
            s.Points = new Point[rows.Count, channels];
            for (int i = 0; i < rows.Count; i++)
            {
                for (int c = 0; c < channels; c++)
                {
                    // A row with fewer than 1 + 2 × channels fields throws here and fails the
                    // whole load.
                    s.Points[i, c] = new Point()
                    {
                        X = double.Parse(rows[i][0], CultureInfo.InvariantCulture),
                        Y = double.Parse(rows[i][1 + c], CultureInfo.InvariantCulture),
                        RawY = double.Parse(rows[i][1 + channels + c], CultureInfo.InvariantCulture)
                    };
                }
            }
            Samples.Add(s);
        }

        static string Num(double v)
        {
            // The "R" format writes a string that parses back to exactly the same double.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        static void Line(StringBuilder sb, string key, params string[] values)
        {
            sb.Append(key);
            foreach (string v in Array.ConvertAll(values, x => x ?? ""))
            {
                sb.Append(',');
                // A value holding a comma, a quote or a line break is quoted with its inner quotes
                // doubled, so a"b is written as "a""b".
                sb.Append(v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
            }
            sb.AppendLine();
        }

        // Fields split at commas; a quoted field may hold commas and doubled quotes
        static string[] Split(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder f = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote is one literal quote and a single quote ends
                    // the quoting. Quotes add no characters themselves, so "x" and x both read as
                    // x.
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        f.Append('"');
                        i++;
                    }
                    else if (ch == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        f.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    quoted = true;
                }
                else if (ch == ',')
                {
                    fields.Add(f.ToString());
                    f.Clear();
                }
                else
                {
                    f.Append(ch);
                }
            }
            // The last field has no comma after it, so it is added here. A trailing comma gives a
            // final empty field.
            fields.Add(f.ToString());
            return fields.ToArray();
        }
    }

    // The samples as JSON, encrypted as the users file is
    public class LpdSampleSerializer : ISampleSerializer
    {
        /// <summary>
        /// SampleCollection uses this as its dictionary key, so it must stay lower-case with the
        /// dot.
        /// </summary>
        public const string EXTENSION = ".lpd";

        /// <summary>
        /// Serialize and Deserialize must use the same key and IV. A file written with other values
        /// fails to decrypt, and Deserialize then returns false.
        /// </summary>
        private byte[] _abKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] _abKeyIV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public List<Sample> Samples { get; private set; }

        public LpdSampleSerializer()
        {
            Samples = new List<Sample>();
        }

        public bool Serialize(string path, List<Sample> samples)
        {
            // Serializes the whole list as one indented JSON text, which is then encrypted into
            // the file's bytes.
            string strJSON = JsonConvert.SerializeObject(samples, Formatting.Indented);
            File.WriteAllBytes(path, Encrypter.Encrypt(strJSON, _abKey, _abKeyIV));
            return true;
        }

        public bool Deserialize(string path)
        {
            Samples.Clear();
            if (!File.Exists(path))
            {
                return false;
            }
            string strJSON = Encrypter.Decrypt(File.ReadAllBytes(path), _abKey, _abKeyIV);
            // Decrypt signals any failure with an empty string.
            if (strJSON == "")
            {
                return false;
            }
            try
            {
                // Samples was cleared above, so it holds only this file's samples.
                Samples.AddRange(JsonConvert.DeserializeObject<List<Sample>>(strJSON));
            }
            catch (JsonException)
            {
                // Only JSON errors are caught here. A failure reading the file above throws out to
                // the caller.
                return false;
            }
            return Samples.Count > 0;
        }
    }
}
