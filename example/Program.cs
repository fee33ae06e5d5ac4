using System;
using System.IO;
using System.Text;
using com.garretra.prompts;
using com.garretra.prompts.definitions;
using GARRETRA.BI.AuthenticationService.ClientUserContext;
using GARRETRA.BI.StoredProcessService;
using GARRETRA.BI.StoredProcessService.Data;
using GARRETRA.BI.StoredProcessService.Exec;
using GARRETRA.BI.StoredProcessService.OutputParameters;

namespace Example
{
    /// <summary>
    /// Runs the example repository's stored process against the stand-ins, as a caller of the library would.
    /// </summary>
    static class Program
    {
        class NoDynamicData : DataProviderInterface
        {
        }

        static int Main()
        {
            try
            {
                string repository = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository.xml");
                Console.WriteLine("Signing on as jdoe to " + repository);
                UserContext user = new UserContext(repository, "jdoe");

                StoredProcess sp = new StoredProcess(user, "/Shared/Reports/Orders");
                Console.WriteLine("Stored process " + sp.Name + ": " + sp.Description + " (" + sp.ServerType + " server)");
                foreach (PromptDefinitionInterface prompt in sp.PromptValues.getPromptGroup().getPromptDefinitions())
                    Console.WriteLine("  prompt " + prompt.getName() + " = " + sp.GetPromptValue(prompt.getName()));
                foreach (IDataSource source in sp.DataSources.Values)
                    Console.WriteLine("  data source " + source.Name + ": " + source.Description);
                foreach (IDataTarget target in sp.DataTargets.Values)
                    Console.WriteLine("  data target " + target.Name + ": " + target.Description);
                foreach (OutputParameterDefinition parameter in sp.OutputParameters.Values)
                    Console.WriteLine("  output parameter " + parameter.Name + " (" + parameter.Type + "): " + parameter.Label);

                Console.WriteLine("Setting REGION to West and validating the prompts");
                sp.SetPromptValue("REGION", "West");
                sp.ValidatePromptValues(new NoDynamicData());

                string sessionId;
                using (Execution run = Run(sp, "", "id,amount\n1,20\n2,35\n"))
                {
                    foreach (IOutputParameter parameter in run.OutputParameters.Values)
                        Console.WriteLine("Output parameter " + parameter.Name + " = " + parameter.Value);
                    Console.WriteLine("Log:");
                    foreach (string line in run.GetGARRETRALog(100, Execution.GARRETRALogFormatOptions.PlainText))
                        Console.Write("  " + line);
                    Console.WriteLine("Condition code: " + run.GARRETRAConditionCode);
                    sessionId = run.SessionId;
                    Console.WriteLine("The run made session " + sessionId);
                }

                StoredProcess again = new StoredProcess(user, "/Shared/Reports/Orders");
                again.SetPromptValue("REGION", "North");
                using (Execution run = Run(again, sessionId, "id,amount\n3,5\n"))
                {
                    string[] kept;
                    run.GetNamedMacroValues(new[] { "LASTREGION", "LIMITUSED" }, out kept);
                    Console.WriteLine("The session now holds LASTREGION=" + kept[0] + ", LIMITUSED=" + kept[1]);
                }
                StoredProcess.DeleteSession(sessionId);
                Console.WriteLine("Deleted session " + sessionId);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Runs on a thread (in the session when one is given), writes the ORDERS input and prints _WEBOUT.
        /// </summary>
        static Execution Run(StoredProcess sp, string sessionId, string orders)
        {
            Console.WriteLine("Running " + sp.Name + (sessionId.Length > 0 ? " in session " + sessionId : ""));
            Execution run = sp.BeginExecute(sessionId);
            Stream input = run.SelectStreamWriter("ORDERS");
            byte[] bytes = Encoding.UTF8.GetBytes(orders);
            input.Write(bytes, 0, bytes.Length);
            input.Close();
            using (StreamReader output = new StreamReader(run.SelectStreamReader("_WEBOUT")))
                Console.Write(output.ReadToEnd());
            Console.WriteLine("Status: " + run.WaitForCompletion());
            if (run.Error != null)
                throw run.Error;
            return run;
        }
    }
}
