/*
 * Loads a list of production test steps from a text file and runs them in order against a
 * connected recorder. Each step names a ProdTest subclass, which is created by reflection, given
 * the message and progress callbacks and asked for one TestSubResult. The results are gathered
 * while an overall pass flag is kept. The whole set is then posted with the recorder serial, the
 * machine name and the sequence file name. A step that throws or is cancelled ends the run before
 * anything is posted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using TestSubResult = BubbleApiLib.bubbleApi.TestSubResult;

namespace SudarHost
{
    /// <summary>
    /// A production test sequence: a text file, one step a line,
    /// "ClassName,Test name,low,high,param1". Run makes each step's ProdTest by name, runs it on
    /// the recorder and posts the results when the last step has run.
    /// </summary>
    public class ProdTestSequence
    {
        class Step
        {
            public string className;
            public string testName;
            public double low;
            public double high;
            public string param1;
        }

        string fileName;
        List<Step> steps = new List<Step>();

        public ProdTestSequence(string fileName)
        {
            this.fileName = fileName;
            foreach (string line in File.ReadAllLines(fileName))
            {
                if (line.Trim() == "")
                    continue;
                // param1 is the rest of the line, so it may hold commas of its own.
                string[] split = line.Split(new char[] { ',' }, 5);
                if (split.Length < 4)
                    throw new Exception("Bad sequence line: " + line);
                Step step = new Step();
                step.className = split[0].Trim();
                step.testName = split[1].Trim();
                // Invariant culture, so a decimal point parses the same whatever the machine's
                // regional settings.
                step.low = double.Parse(split[2], CultureInfo.InvariantCulture);
                step.high = double.Parse(split[3], CultureInfo.InvariantCulture);
                step.param1 = split.Length > 4 ? split[4].Trim() : "";
                steps.Add(step);
            }
        }

        public List<TestSubResult> Run(Sudar sudar, Action<string> writeMessage, SudarFile.ProgressCallback progress)
        {
            List<TestSubResult> results = new List<TestSubResult>();
            bool allPassed = true;
            for (int i = 0; i < steps.Count; i++)
            {
                Step step = steps[i];
                // Percent is given before each step: with 3 steps it reports 0, 33 and 66, and 100
                // only when posting.
                if (progress != null && progress(step.testName, i * 100 / steps.Count))
                    throw new Exception("Test sequence cancelled at " + step.testName);
                TestSubResult result;
                try
                {
                    // Only types in the ProdTest assembly's SudarHost namespace that derive from
                    // ProdTest are accepted, and each needs a public parameterless constructor for
                    // CreateInstance.
                    Type type = typeof(ProdTest).Assembly.GetType("SudarHost." + step.className);
                    if (type == null || !type.IsSubclassOf(typeof(ProdTest)))
                        throw new Exception("no such test step " + step.className);
                    ProdTest test = (ProdTest)Activator.CreateInstance(type);
                    test.MessageHandler = writeMessage;
                    test.ProgressHandler = progress;
                    result = test.DoTest(sudar, step.testName, step.low, step.high, step.param1);
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("{0} ({1}) failed: {2}", step.testName, step.className, e.Message), e);
                }
                results.Add(result);
                allPassed &= result.testResult;
                writeMessage(String.Format("{0}: {1} [{2} .. {3}] {4}", result.name, result.testValue,
                    result.lowLimit, result.highLimit, result.testResult ? "passed" : "FAILED"));
            }
            if (progress != null)
                progress("Posting results", 100);
            // Reached only after every step returned a result; a step that missed its limits still
            // counts and makes allPassed false.
            BubbleApiLib.bubbleApi.Instance.PostNewTestResult(sudar.SerialNumber, Environment.MachineName,
                Path.GetFileNameWithoutExtension(fileName), allPassed, results);
            writeMessage(allPassed ? "All tests passed" : "Some tests FAILED");
            return results;
        }
    }
}
