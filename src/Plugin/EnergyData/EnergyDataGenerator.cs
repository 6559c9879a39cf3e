using CsvHelper;
using CsvHelper.Configuration;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Torritix.Genoa.Agent.Plugin.EnergyData
{
    /// <summary>
    /// Runs powercfg to dump SRUM data as CSV and keeps the rows inside the collection window. It
    /// stamps the service tag, hashes UserId, and compresses the result into an E3DataFile. The raw
    /// and filtered CSVs are deleted afterwards.
    /// </summary>
    public class EnergyDataGenerator
    {
        private readonly Func<ILog> _logCtx;
        public readonly CancellationToken cancellationToken;

        private readonly IRunConsoleProcess _runConsoleProcess;

        /// <summary>
        /// Ten minutes trimmed from the end of the window. The newest rows may still be in the
        /// middle of being written.
        /// </summary>
        public const int E3RecordSkipPeriodSeconds = 600;

        /// <summary>
        /// These counters are shared by the reading callback and both CSVParsing passes, and they
        /// are reset per call. One instance should therefore run one generation at a time.
        /// </summary>
        private int _parsingFailedLineCount;
        private int _csvFilteredLineCount;
        /// <summary>
        /// Resolved through the lambda on every access, so logging follows whatever the lambda
        /// currently returns.
        /// </summary>
        private ILog Log
        {
            get
            {
                return _logCtx.Invoke();
            }
        }

        private readonly string _tempWorkingFolder = "";

        /// <summary>
        /// Set by the main pass and read by the reading callback to count extra columns.
        /// </summary>
        private int _headerRowColumnCount;

        public EnergyDataGenerator(
            Func<ILog> logCtx,
            IRunConsoleProcess runConsoleProcess,
            string energyDataFilePath,
            CancellationToken externalCancellationToken)
        {
            if (logCtx == null)
                throw new ArgumentNullException("logCtx", "The lambda was null.");

            if (logCtx.Invoke() == null)
                throw new ArgumentException("logCtx", "The lambda returns null. It must return a valid Log object.");

            if (string.IsNullOrWhiteSpace(energyDataFilePath))
                throw new ArgumentNullException("Data file path cannot be null or empty.", "energyDataFilePath");

            if (runConsoleProcess == null)
                throw new ArgumentNullException("logCtx", "The run console service object was null.");

            this._logCtx = logCtx;
            _tempWorkingFolder = energyDataFilePath;
            _runConsoleProcess = runConsoleProcess;
            this.cancellationToken = externalCancellationToken;
        }

        /// <summary>
        /// Get the energyData PPB with collection time, E3 has records which has timestamp in a file,  
        /// We are filtering records between collection start time and end time
        /// </summary>
        /// <param name="latestCollectedTimestamp">start request for energydata from this</param>
        /// <returns></returns>
        public E3DataFile GenerateE3EnergyData(DateTime latestCollectedTimestamp, string outputFileName)
        {
            Log.Trace("GenerateE3EnergyData Start");
            E3DataFile e3DataFile = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                string outputFilePath = Path.Combine(_tempWorkingFolder, outputFileName);
                // processEndTime becomes the end of the filtering window.
                if (RunProcessAndGenerateE3Data(outputFilePath, out DateTime processEndTime))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    e3DataFile = ProcessAndFilterEnergyData(outputFilePath, latestCollectedTimestamp, processEndTime);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (e3DataFile != null)
                    {
                        Log.Trace("EnergyData File generation maxCSVTimestamp: " + e3DataFile.LatestRecordTime.ToString() + " UTC (local time: " + e3DataFile.LatestRecordTime.ToLocalTime() + ")");
                        Log.Debug("EnergyData File: " + e3DataFile.StorageObjectName);
                    }
                }
                else
                {
                    Log.Error("GenerateE3EnergyData e3 data generation process failed");
                }
            }
            catch (Exception ex)
            {
                // Cancellation is caught here as well, so callers get null rather than an
                // OperationCanceledException.
                Log.Error("GenerateE3EnergyData: EnergyData generation exception: " + ex.Message);
                Log.Trace("GenerateE3EnergyData: Stack Trace: " + ex.StackTrace);
            }

            Log.Trace("GenerateE3EnergyData End");
            return e3DataFile;
        }

        /// <summary>
        /// get the required records from raw ppb file and store it into a file 
        /// </summary>
        /// <param name="csvE3File"> raw data file to process</param>
        /// <param name="collectionStartTime">start time in utc</param>
        /// <param name="collectionEndTime">end time in utc</param>
        /// <returns></returns>
        private E3DataFile ProcessAndFilterEnergyData(string csvE3File, DateTime collectionStartTime, DateTime collectionEndTime)
        {
            // Note:   (1)collectionStartTime and collectionEndTime are in UTC
            //         (2)Raw e3 PPB has UTC time stamp

            E3DataFile e3DataFile = null;

            // skipping recent 10 mins data because e3 PPB generation 
            // is still writing to the csv file while below method is executed, csv reader is closing the stream when it reaches the last record
            // so exception is thrown and streamwriter does not flush its last record

            DateTime adjustedCollectionEndTime = collectionEndTime.AddSeconds(-E3RecordSkipPeriodSeconds);

            // Stays at epoch when no row falls in the window.
            DateTime maxCsvTimestamp = new(1970, 1, 1);
            _parsingFailedLineCount = 0;
            _csvFilteredLineCount = 0;
             

            Dictionary<string, int> parsingErrors = new();
            List<E3EnergyDataBadRecords> badRecords = new();
            
            // A fresh GUID name per call, so runs never share a filtered file.
            string filteredFilePath = Path.Combine(_tempWorkingFolder, Guid.NewGuid().ToString("B").ToUpper() + ".csv");

            bool filteredRowsPresent = false;

            // the delimiter used in our e3data csv file is comma(,) and has header row.
            CsvConfiguration config = new(CultureInfo.InvariantCulture)
            {
                PrepareHeaderForMatch = args => args.Header.Trim(),
                TrimOptions = CsvHelper.Configuration.TrimOptions.Trim, // Specifies whether fields should be trimmed Default: CsvHelper.Configuration.TrimOptions.Trim
                ReadingExceptionOccurred = exception =>
                {
                    _parsingFailedLineCount++;
                    // Parser.Count is the failing row's field count. Example: a 24-column header
                    // and a 26-field row give 2, which queues the row for the quoted retry.
                    int? extraColumnCnt = exception.Exception?.Context?.Parser?.Count - _headerRowColumnCount;
                    if (extraColumnCnt > 0)
                    {
                        // handle when comma values are present in "UserId" field (which is expected to be escaped)
                        badRecords.Add(new E3EnergyDataBadRecords(exception.Exception.Context.Parser.Row, (int)extraColumnCnt, exception.Exception.Context.Parser.RawRecord));
                    }
                    else
                    {
                        // track exception other than column count
                        string errorMessage = $"CSV file reading exception row:{exception.Exception.Context.Parser.Row} {exception.Exception.Message.Substring(0, exception.Exception.Message.IndexOf(Environment.NewLine))}: InnerException:{exception.Exception?.InnerException?.Message}";                      
                        // Only the first line of each message is kept. Identical failures
                        // therefore collapse into one entry with a repeat count.
                        if (parsingErrors.ContainsKey(errorMessage))
                            parsingErrors[errorMessage] = parsingErrors[errorMessage] + 1;
                        else
                            parsingErrors[errorMessage] = 1;
                    }

                    // to continue with remaining records
                    return false;
                }
            };

            // Fetched once and stamped on every written row.
            string serviceTag = SystemInfo.GetServiceTag(Log);

            StreamWriter filteredFileStreamWriter = null;
            TextReader readerStream = null;

            try
            {
                filteredFileStreamWriter = new(filteredFilePath);
                readerStream = new StreamReader(csvE3File, Encoding.UTF8);
                using (CsvWriter csvWriter = new(filteredFileStreamWriter, CultureInfo.InvariantCulture, false))
                {
                    filteredFileStreamWriter = null; // Ownership of the stream has been transferred and StreamWriter will be disposed when CsvWriter is disposed

                    // Passed by ref so that CSVParsing can null it after CsvReader takes it over.
                    // The finally block then disposes only streams that were never handed over.
                    CSVParsing(collectionStartTime, adjustedCollectionEndTime, ref maxCsvTimestamp, badRecords, ref filteredRowsPresent, 
                        config, serviceTag, ref readerStream, csvWriter);
                }
            }
            catch (Exception ex)
            {
                Log.Error("ProcessAndFilterEnergyData: File reading failed with an exception " + ex.Message);
                Log.Trace("ProcessAndFilterEnergyData: Stack Trace: " + ex.StackTrace);
            }
            finally
            {
                if (_parsingFailedLineCount > 0)
                {
                    Log.Error($"{nameof(ProcessAndFilterEnergyData)} number of records skipped due to parsing error: {_parsingFailedLineCount}: Error count: {parsingErrors.Keys.Count}");
                    // print only distinct parsing errors
                    var topParsingErrors = parsingErrors.Select(kvp => kvp.Key + ": repeat count: " + kvp.Value.ToString()).Take(5);
                    Log.Error("ProcessAndFilterEnergyData: " + string.Join(Environment.NewLine, topParsingErrors));
                }

                filteredFileStreamWriter?.Dispose();
                readerStream?.Dispose();

                try
                {
                    // The raw powercfg output is removed even when reading failed.
                    if (File.Exists(csvE3File))
                    {
                        File.Delete(csvE3File);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("ProcessAndFilterEnergyData file deletion failed with an exception " + ex.Message);
                    Log.Trace("ProcessAndFilterEnergyData: Stack Trace: " + ex.StackTrace);
                }
            }
            
            Log.Trace($"{nameof(ProcessAndFilterEnergyData)} number of records filtered for uploading: {_csvFilteredLineCount}");
            // Only true when a data row passed the window. The header alone is counted in
            // _csvFilteredLineCount but does not set this.
            if (filteredRowsPresent)
            {
                try
                {
                    // The returned object describes the .gz made beside the filtered CSV. That CSV
                    // is deleted below. A throw here yields null.
                    e3DataFile = new(filteredFilePath, maxCsvTimestamp, _csvFilteredLineCount, Log);
                }
                catch (Exception ex)
                {
                    Log.Error("ProcessAndFilterEnergyData Error " + ex.Message);
                    Log.Trace("ProcessAndFilterEnergyData: Stack Trace: " + ex.StackTrace);
                }
            }
            else
            {
                Log.Info($"{nameof(ProcessAndFilterEnergyData)} all the records in the file are allready uploaded so no data to upload. Start Time: {collectionStartTime} and End Time: {adjustedCollectionEndTime}");
                e3DataFile = null;
            }

            try
            {
                if (File.Exists(filteredFilePath))
                {
                    File.Delete(filteredFilePath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("ProcessAndFilterEnergyData filtered file deletion failed with an exception " + ex.Message);
                Log.Trace("ProcessAndFilterEnergyData: Stack Trace: " + ex.StackTrace);
            }

            return e3DataFile;
        }

        /// <summary>
        /// Read the E3 data/PPB file placed in temp working folder and write the filtered data on temp working folder
        /// </summary>
        /// <param name="collectionStartTime"></param>
        /// <param name="adjustedCollectionEndTime"></param>
        /// <param name="maxCsvTimestamp"></param>
        /// <param name="badRecords"></param>
        /// <param name="filteredRowsPresent"></param>
        /// <param name="config"></param>
        /// <param name="serviceTag"></param>
        /// <param name="readerStream"></param>
        /// <param name="csvWriter"></param>
        private void CSVParsing(
            DateTime collectionStartTime,
            DateTime adjustedCollectionEndTime,
            ref DateTime maxCsvTimestamp,
            List<E3EnergyDataBadRecords> badRecords,
            ref bool filteredRowsPresent,
            CsvConfiguration config,
            string serviceTag,
            ref TextReader readerStream,
            CsvWriter csvWriter
            )
        {
            // Runs once on the powercfg file. It then recurses at most once on a StringReader
            // holding the corrected rows; that retry pass is recognised by the reader type.
            using (CsvReader csvReader = new(readerStream, config, false))
            {
                // First/ main csv reading doesn't have line breaks i.e.  _parsingFailedLineCount wont be incremented
                // saving the bool in local variable because readerStream will be released in following statements
                bool isMainPass = !readerStream.GetType().Equals(typeof(StringReader));

                readerStream = null; // Ownership of the stream has been transferred to the _csvReader and StreamReader will be disposed when _csvReader is disposed

                string headerRecord = "";
                if (isMainPass)
                {
                    // The main pass reads the header explicitly to capture its column count and
                    // raw text. The retry input starts with that same header, which
                    // EnumerateRecords consumes itself.
                    csvReader.Read();
                    csvReader.ReadHeader();
                    _headerRowColumnCount = csvReader.HeaderRecord!.Length;
                    headerRecord = csvReader.Parser.RawRecord;
                }

                // EnumerateRecords refills this one object for every row. Each row must therefore
                // be written before the loop advances.
                E3EnergyData reusedRecord = new();
                var e3EnergyDataRecords = csvReader.EnumerateRecords(reusedRecord);
                if (isMainPass) // the header is written once, by the main pass
                {
                    // Columns follow the E3EnergyData property order, not the input order. The
                    // header counts as one filtered line.
                    csvWriter.WriteHeader<E3EnergyData>();
                    csvWriter.NextRecord();
                    _csvFilteredLineCount++;
                }

                foreach (E3EnergyData e3 in e3EnergyDataRecords)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (e3 != null)
                    {
                        // The kind is set without converting, since the raw data is UTC. This
                        // keeps the Utc kind that E3DataFile uses for RecordTimeBias and that the
                        // log's ToLocalTime relies on.
                        e3.TimeStamp = DateTime.SpecifyKind(e3.TimeStamp, DateTimeKind.Utc);
                        // The start is exclusive, so a row stamped exactly at collectionStartTime
                        // is skipped. The adjusted end is inclusive.
                        if (e3.TimeStamp.CompareTo(collectionStartTime) > 0 && e3.TimeStamp.CompareTo(adjustedCollectionEndTime) <= 0)
                        {
                            _csvFilteredLineCount++;

                            // upload serivce tag with data
                            e3.ServiceTag = serviceTag;

                            string userId = e3.UserId;
                            // UserId leaves this machine only as a SHA-256 hash.
                            e3.UserId = HashUtility.SHA256_Hash(ref userId);

                            filteredRowsPresent = true;
                            csvWriter.WriteRecord(e3);
                            csvWriter.NextRecord();

                            // Note: handling Local?  Utc? Timezonebias at handler, EDGI knows this file is in utc and provide values in 
                            // dedicated fields, here we just write all values in same file
                            if (maxCsvTimestamp < e3.TimeStamp)
                            {
                                //not bothering about cancellation, only this assignment statement is there under work
                                maxCsvTimestamp = e3.TimeStamp;
                            }
                        }
                    }
                    else
                    {
                        // A null record counts as a parsing failure.
                        _parsingFailedLineCount++;
                        Log.Error($"{nameof(ProcessAndFilterEnergyData)} skipping null records");
                    }
                }

                // Only the main pass retries. Rows that still fail after correction are not
                // corrected again.
                if (badRecords.Count > 0 && isMainPass)
                {
                    var sb = new StringBuilder();
                    // The raw header already ends with its line ending, so corrected rows can be
                    // appended straight after it.
                    sb.Append(headerRecord);
                    foreach (var badRecord in badRecords)
                    {
                        if (badRecord != null)
                        {
                            var correctedRow = badRecord.CorrectBadRecords();
                            Log.Debug($"CSV {badRecord} CorrectedRow:{correctedRow}");
                            sb.Append(correctedRow);
                        }
                    }
                    TextReader readerStringStream = new StringReader(sb.ToString());
                    List<E3EnergyDataBadRecords> tempBadRecords = new();

                    try
                    {
                        // A throw here leaves the failure count unchanged. Rows written before the
                        // throw stay in the output.
                        CSVParsing(collectionStartTime, adjustedCollectionEndTime, ref maxCsvTimestamp, tempBadRecords,
                            ref filteredRowsPresent, config, serviceTag, ref readerStringStream, csvWriter);
                        // as parsing is successful remove expected bad records
                        _parsingFailedLineCount = _parsingFailedLineCount - badRecords.Count;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("CSVParsing: File reading failed with an exception " + ex.Message);
                        Log.Trace("CSVParsing: Stack Trace: " + ex.StackTrace);
                    } // nothing to do for any missed errors
                }

                // Flushes each pass so that every row reaches the file before the writer is
                // disposed and the file is compressed.
                csvWriter.Flush();
            };
        }

        /// <summary>
        /// Gets E3 Energy Data by running the powercfg.exe console command
        /// </summary>
        /// <param name="outE3DataFile"></param>
        /// <param name="processEndTime"></param>
        /// <returns></returns>
        private bool RunProcessAndGenerateE3Data(string outE3DataFile, out DateTime processEndTime)
        {
            if (outE3DataFile == null)
            {
                throw new Exception("RunProcessAndGenerateE3Data Missing output file name");
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The output path is quoted so paths with spaces survive. The call blocks until
                // powercfg exits or cancellation fires.
                RunConsoleProcessResult result = _runConsoleProcess.RunCommand("powercfg.exe",
                                                    "/SRUMUTIL " + " /OUTPUT \"" + outE3DataFile + "\" /CSV",
                                                    cancellationToken).GetAwaiter().GetResult();
                if (result.ExitCode != 0)
                {
                    Log.Error($"{nameof(RunProcessAndGenerateE3Data)} E3Data not generated exit code: " + result.ExitCode);
                }
                else
                {
                    Log.Trace("E3Data generated successfully exit code: " + result.ExitCode);
                    // Set only on success. Every other path falls through to UtcNow below to
                    // satisfy the out parameter.
                    processEndTime = result.ProcessEndTime;
                    var fileInfo = new FileInfo(outE3DataFile);
                    // A zero-length output counts as failure. A missing file makes FileInfo.Length
                    // throw, which is logged below and also returns false.
                    if (fileInfo.Length > 0)
                    {
                        return true;
                    }
                    else
                    {
                        Log.Trace("RunProcessAndGenerateE3Data E3data File: " + outE3DataFile);
                        Log.Error("RunProcessAndGenerateE3Data E3Data File is empty");
                    }
                }
            }
            catch (OperationCanceledException oce) when (oce.CancellationToken == cancellationToken)
            {
                // Only cancellation from this instance's token is rethrown. Any other exception is
                // logged and returns false.
                Log.Trace("RunProcessAndGenerateE3Data operation canceled");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("RunProcessAndGenerateE3Data: exception: " + ex.Message + "\n" + ex.StackTrace);
            }

            processEndTime = DateTime.UtcNow;
            return false;
        }
    }
}
