using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Torritix.Genoa.Agent.Plugin.EnergyData
{
    /// <summary>
    /// This class represents a generic form of the E3 filtered PPB file. It is intended to be serialized in json and passed to
    /// EnergyData plugin with task parameter. It has mandatory properties to be filled when constructing this file.
    /// </summary>
    public class E3DataFile
    {
        /// <summary>
        /// Log.
        /// </summary>
        private ILog log;

        /// <summary>
        /// Latest record time in Utc. This is the latest record time from all the records of E3 PPB.
        /// </summary>
        public DateTime LatestRecordTime { get; set; }

        /// <summary>
        /// The minute offset between UTC and the local time at which the data was recorded, i.e. the negated UTC offset
        /// of the local time zone at LatestRecordTime.
        /// </summary>
        public int RecordTimeBias { get; set; }

        /// <summary>
        /// The full path where the PPB file is located or the object name, the plugin can fetch the actual file using this path.
        /// </summary>
        public string StorageObjectName { get; set; }

        /// <summary>
        /// The size of the PPB file in bytes.
        /// </summary>
        public long SizeInBytes { get; set; }

        /// <summary>
        /// E3EnergyData PPB generation version, it will be main version like 1, 2...
        /// Note: Default constructor will set the value to 1.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// Number of CSV lines in the file. The count built by EnergyDataGenerator includes the
        /// header row. GetSplitE3DataFiles divides this count to size each part.
        /// </summary>
        public long NoOfLines { get; set; }

        /// <summary>
        /// Used by JSON deserialization in GetE3DataFile. log stays null, so the tracing in
        /// GetSplitE3DataFiles is skipped.
        /// </summary>
        public E3DataFile()
        {
            log = null;
        }

        /// <summary>
        /// Compresses filteredCSVFile into a .gz beside it and describes that .gz. The source CSV
        /// is left in place, so callers delete it. Throws if the CSV is missing or the compressed
        /// file is empty.
        /// </summary>
        public E3DataFile(string filteredCSVFile, DateTime maxCSVTimestamp, long csvFilteredLineCount, ILog _log = null)
        {
            log = _log;

            if (!File.Exists(filteredCSVFile))
            {
                throw new Exception("Error in generating energy data, missing data file");
            }

            // Example: "C:\work\data.csv" becomes "C:\work\data.gz". An existing file of that name
            // is the compression target.
            string gzipFilteredCSVFile = Path.Combine(Path.GetDirectoryName(filteredCSVFile), Path.GetFileNameWithoutExtension(filteredCSVFile) + ".gz");

            GzipUtility.CompressFile(filteredCSVFile, gzipFilteredCSVFile);

            FileInfo fileInfo = new(gzipFilteredCSVFile);
            long filteredFileSizeInBytes = fileInfo.Length;

            if (filteredFileSizeInBytes <= 0)
            {
                throw new Exception($"Error in generating energy data. Size in Bytes: {SizeInBytes}");
            }

            NoOfLines = csvFilteredLineCount;
            LatestRecordTime = maxCSVTimestamp;
            // LatestRecordTime carries Utc kind from the generator, so this is the local offset in
            // effect at that instant.
            RecordTimeBias = Convert.ToInt32(TimeZoneInfo.Local.GetUtcOffset(LatestRecordTime).TotalMinutes);

            // The offset is negated: UTC+05:30 gives -330 and UTC-08:00 gives 480.
            RecordTimeBias *= -1;

            StorageObjectName = gzipFilteredCSVFile;
            SizeInBytes = filteredFileSizeInBytes;

        }

        /// <summary>
        /// Accepts either an instance or a parsed JSON task parameter. Anything else, null
        /// included, throws.
        /// </summary>
        public static E3DataFile GetE3DataFile(object obj)
        {
            E3DataFile e3File;
            if (obj is E3DataFile)
            {
                e3File = obj as E3DataFile;
            }
            else if (obj is JObject)
            {
                e3File = JsonConvert.DeserializeObject<E3DataFile>(obj.ToString());
            }
            else
            {
                throw new Exception("Invalid Payload");
            }
            return e3File;
        }

        /// <summary>
        /// Returns this instance when the compressed size fits. Otherwise it decompresses, cuts the
        /// rows into parts by line count, and compresses each part into its own E3DataFile. The
        /// source .gz is not deleted here.
        /// </summary>
        public List<E3DataFile> GetSplitE3DataFiles(long maxSizeInMB)
        {
            if (maxSizeInMB <= 0)
            {
                // do not think this case should be hit, it should throw exception while creating  the plugin   
                throw new Exception($"{nameof(GetSplitE3DataFiles)}  invalid splie size: {maxSizeInMB}");
            }
            // Example: maxSizeInMB 5 gives 5,242,880 bytes. A SizeInBytes of 12,000,000 then gives
            // ceiling(2.29) = 3 parts.
            long maxSizeInBytes = maxSizeInMB * 1024 * 1024;
            int numberOfFilesToSplit = (int)Math.Ceiling(SizeInBytes * 1.0 / maxSizeInBytes);

            List<E3DataFile> e3DataFiles = new();
            // A SizeInBytes of 0 also lands here, with no file work done.
            if (numberOfFilesToSplit <= 1)
            {
                e3DataFiles.Add(this);
                return e3DataFiles;
            }
            numberOfFilesToSplit = numberOfFilesToSplit + 1; // just to be safe when writing no. of lines
            log?.Trace($"{nameof(GetSplitE3DataFiles)} number of files to spilit {numberOfFilesToSplit}");
            // Example: NoOfLines 1003 across 4 parts gives 250 lines per part. If NoOfLines is
            // below the part count this is 0, and every record closes a part.
            long maxLinesInEachFile = NoOfLines / numberOfFilesToSplit;

            int fileNumber = 1;
            long writtenLinesToCsv = 0;
            long parsingFailedLineCount = 0; // keeps the count of the records with parsing error
            // Epoch marks "no record yet". Each part tracks the newest timestamp of its own rows.
            DateTime latestCollectedTimestamp = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);


            string splitWorkingFolder = Path.GetDirectoryName(StorageObjectName);
            string originalGzipFileName = Path.GetFileNameWithoutExtension(StorageObjectName);
            // Example: "data.gz" decompresses to "data-org.csv". The parts are "data-1.csv",
            // "data-2.csv" and so on, which the constructor compresses to "data-1.gz" and onward.
            string originalDecompressedFileName = Path.Combine(splitWorkingFolder, originalGzipFileName + "-org.csv");

            string csvFileName = Path.Combine(splitWorkingFolder, originalGzipFileName + "-" + fileNumber.ToString() + ".csv");

            GzipUtility.DecompressFile(StorageObjectName, originalDecompressedFileName);

            string rawRecord = string.Empty;

            StreamWriter writer = null;
            // Returning false skips an unreadable row. That row still counts toward the current
            // part's quota at the size check below.
            CsvHelper.Configuration.CsvConfiguration config = new(System.Globalization.CultureInfo.InvariantCulture)
            {
                TrimOptions = CsvHelper.Configuration.TrimOptions.Trim,
                HasHeaderRecord = true, // Assuming all the splitted files should has header
                ReadingExceptionOccurred = exception =>
                {
                    parsingFailedLineCount++;
                    return false;
                }
            };

            writer = new StreamWriter(csvFileName);
            using (CsvHelper.CsvReader csv = new(new StreamReader(originalDecompressedFileName, System.Text.Encoding.UTF8), config, false))
            {

                while (csv.Read())
                {
                    // Only the first row of the first part is treated as the header. Its raw text
                    // is kept in rawRecord so it can be repeated at the top of every later part.
                    // It also counts as one line of part 1.
                    if (writtenLinesToCsv == 0 && fileNumber==1)
                    {
                        if (csv.ReadHeader()) // assuming header will be present in the first line, write the first line only at the first time
                        {
                            rawRecord = csv.Parser.RawRecord;
                            writer.Write(rawRecord);
                            writtenLinesToCsv++;
                            continue;
                        }
                    }

                    // Rows are copied as raw text rather than re-serialized, so their formatting
                    // is unchanged. RawRecord carries its own line ending, hence Write.
                    E3EnergyData record = csv.GetRecord<E3EnergyData>();
                    if (record != null)
                    {
                        writer.Write(csv.Parser.RawRecord);

                        if (record.TimeStamp > latestCollectedTimestamp)
                        {
                            latestCollectedTimestamp = record.TimeStamp;
                        }

                        writtenLinesToCsv++;

                        // Failed rows count toward the quota so that parse failures cannot stretch
                        // a part. Both counters restart with each new part.
                        if (writtenLinesToCsv + parsingFailedLineCount >= maxLinesInEachFile)
                        {
                            writer.Flush();
                            writer.Close();
                            writer.Dispose();
                            // Compresses the finished part to "-N.gz". Only the CSV is deleted on
                            // the next line.
                            E3DataFile e3DataFile = new(csvFileName, latestCollectedTimestamp, writtenLinesToCsv, log);
                            e3DataFiles.Add(e3DataFile);
                            File.Delete(csvFileName);
                            fileNumber++;
                            csvFileName = Path.Combine(splitWorkingFolder, originalGzipFileName + "-" + fileNumber.ToString() + ".csv");
                            writer = new StreamWriter(csvFileName);
                            if (!string.IsNullOrEmpty(rawRecord))
                            {
                                writer.Write(rawRecord);
                            }
                            latestCollectedTimestamp = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            writtenLinesToCsv = 0;
                            parsingFailedLineCount = 0;
                            // When the last planned part begins, it also takes the remainder.
                            // Example: 1003 % 4 = 3, so part 4 gets 253 lines. Parts past this
                            // number keep that quota.
                            if (fileNumber == numberOfFilesToSplit)
                            {
                                maxLinesInEachFile = maxLinesInEachFile + (NoOfLines % numberOfFilesToSplit);
                            }
                        }
                    }

                }
            }

            writer.Flush();
            writer.Close();
            log?.Trace($"{nameof(GetSplitE3DataFiles)} number of records with exception {parsingFailedLineCount}");
            writer.Dispose();
            // If the input ended exactly at a part boundary, the new part holds only the header
            // and is dropped here.
            if (writtenLinesToCsv > 0)
            {
                E3DataFile e3DataFile = new(csvFileName, latestCollectedTimestamp, writtenLinesToCsv, log);
                e3DataFiles.Add(e3DataFile);
            }

            if (File.Exists(csvFileName))
            {
                File.Delete(csvFileName);
            }
            if (File.Exists(originalDecompressedFileName))
            {
                File.Delete(originalDecompressedFileName);
            }

            return e3DataFiles;
        }
    }
}
