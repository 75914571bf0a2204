/*
 * Reads a .job XML file into a list of move entries, checks and groups them, and moves each
 * entry's file or folder forward or back. JobOrderReader turns the file into a JobOrder with
 * XmlSerializer, mapping each Parameter element's attributes onto a Parameter. JobOrderFileHandler
 * then checks that every entry names both paths, groups the entries by ErrorStrategy, and moves
 * one entry at a time or undoes it. Its methods report failure by returning false and putting text
 * in the ref message rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Zensaro.WorkflowFramework
{
    public enum ErrorStrategy
    {
        Abort,
        Continue
    }

    /// <summary>
    /// One entry of a .job file: the file or folder Source is moved to Destination.
    /// </summary>
    public class Parameter
    {
        [XmlAttribute]
        public string Source { get; set; }
        [XmlAttribute]
        public string Destination { get; set; }
        /// <summary>
        /// XmlSerializer reads this by enum member name, "Abort" or "Continue"; when the attribute
        /// is absent the property keeps its default, Abort.
        /// </summary>
        [XmlAttribute]
        public ErrorStrategy Strategy { get; set; }
    }

    public class JobOrder
    {
        /// <summary>
        /// Maps each Parameter child of the root straight into this list with no wrapping element;
        /// a root with no children leaves the list empty.
        /// </summary>
        [XmlElement("Parameter")]
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
    }

    public class JobOrderReader
    {
        /// <summary>
        /// Reads the .job file at the given path.
        /// </summary>
        public JobOrder ReadJobOrder(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // Malformed XML or another root name makes Deserialize throw, and a missing file
                // makes OpenRead throw; neither is caught here.
                return (JobOrder)new XmlSerializer(typeof(JobOrder)).Deserialize(stream);
            }
        }
    }

    public class JobOrderFileHandler
    {
        /// <summary>
        /// Checks that each parameter names a Source and a Destination.
        /// </summary>
        public bool VerifyJobOrderParameters(JobOrder jobOrder, ref string message)
        {
            // Stops at the first bad entry, numbered from 1: an empty Source in the second entry
            // gives "Parameter 2 ...". Zero entries pass, and message is left untouched on
            // success.
            for (int i = 0; i < jobOrder.Parameters.Count; i++)
            {
                if (string.IsNullOrEmpty(jobOrder.Parameters[i].Source) || string.IsNullOrEmpty(jobOrder.Parameters[i].Destination))
                {
                    message = string.Format("Parameter {0} has an empty Source or Destination", i + 1);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Puts the parameters into one list per error strategy, in file order.
        /// </summary>
        public bool GroupParametersByErrorStrategy(JobOrder jobOrder, ref string message, ref Dictionary<ErrorStrategy, List<Parameter>> dictionary)
        {
            // Zero entries are rejected here, since the check above lets them through.
            if (jobOrder.Parameters.Count == 0)
            {
                message = "The job order holds no parameters";
                return false;
            }
            foreach (var parameter in jobOrder.Parameters)
            {
                // The dictionary belongs to the caller and is not cleared, so entries are added to
                // any lists it already holds; strategies Abort, Continue, Continue give Abort:
                // [p1] and Continue: [p2, p3].
                if (!dictionary.ContainsKey(parameter.Strategy))
                {
                    dictionary[parameter.Strategy] = new List<Parameter>();
                }
                dictionary[parameter.Strategy].Add(parameter);
            }
            return true;
        }

        public bool ExecuteParameter(Parameter parameter, ref string message)
        {
            return Move(parameter.Source, parameter.Destination, ref message);
        }

        /// <summary>
        /// Swaps the paths, moving Destination back to Source, so it only works after the forward
        /// move succeeded.
        /// </summary>
        public bool UndoExecuteParameter(Parameter parameter, ref string message)
        {
            return Move(parameter.Destination, parameter.Source, ref message);
        }

        /// <summary>
        /// Moves a file or a folder, creating the folder it goes into.
        /// </summary>
        private bool Move(string source, string destination, ref string message)
        {
            try
            {
                // For ".../out/raw.dat" this creates ".../out". GetFullPath comes first because a
                // bare name such as "raw.dat" has an empty directory name, which CreateDirectory
                // rejects.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
                // A source that is no folder goes to File.Move, which throws if it is missing;
                // both moves throw if the destination already exists.
                if (Directory.Exists(source))
                {
                    Directory.Move(source, destination);
                }
                else
                {
                    File.Move(source, destination);
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from creating the folder, becomes false plus its
                // text; a folder created before the failure stays.
                message = e.Message;
                return false;
            }
        }
    }
}
