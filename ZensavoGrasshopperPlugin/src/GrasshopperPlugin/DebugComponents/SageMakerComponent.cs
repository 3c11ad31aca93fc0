/*
 * A Grasshopper debug component that, when its run input is true, builds one SageMakerRequest per
 * prompt from parallel input lists. Each request goes to an endpoint made from a fixed base URL
 * plus an optional endpoint name, and every returned generated image string is collected into a
 * single output list. Requests run one at a time, each waited on before the next starts. Results
 * are kept in an instance list that is cleared only when a run starts, so solves with run false
 * send out the last results again. Exceptions are reported through GrasshopperHelper.WriteError
 * and are not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Grasshopper.Kernel;

using Zensavo;
using EvnoLio;
using Zensavo.GrasshopperPlugin;


namespace GrasshopperPlugin.DebugComponents
{
    public class SageMakerComponent : GH_Component
    {
        /// <summary>
        /// A fixed identifier that Grasshopper uses to match saved definitions to this component,
        /// so changing it breaks documents that already use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B13ECD63-E76D-45A9-9FB4-20E02EBBEAED");
        /// <summary>
        /// These names are used both to register the parameters and as DA lookup keys in
        /// SolveInstance, so each name must stay identical in both places.
        /// </summary>
        public static string promptName = "Prompt";
        public static string imageName = "Image";
        public static string maskImageName = "Mask Image";
        public static string inferenceStepsName = "Inference Steps";
        public static string guidanceScaleName = "Guidance Scale";
        public static string resultsPerPromptName = "Results per Prompt";
        public static string runName = "run";
        public static string endpointName = "End Point";
        public static string generatedImageName = "Generated Images";

        /// <summary>
        /// The endpoint name is appended directly to this, so it must end with a slash.
        /// </summary>
        public static string url = "https://inference.example/";
        public static string defaultEndPoint = "test-inpainting-end-point-1";

        /// <summary>
        /// Kept across solves and cleared only when run is true, so it holds the last results that
        /// get output again.
        /// </summary>
        private List<string> output = new List<string>();

        public SageMakerComponent()
          : base("SageMaker", "SageMaker", "SageMaker", "Zensavo", ZensavoCategories.Debug.ToString())
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Use the pManager object to register your input parameters.
            // You can often supply default values when creating parameters.
            // All parameters must have the correct access type. If you want 
            // to import lists or trees of values, modify the ParamAccess flag.
            pManager.AddTextParameter(promptName, "P", "Prompt", GH_ParamAccess.list);
            pManager.AddTextParameter(imageName, "I", "Image", GH_ParamAccess.list);
            pManager.AddTextParameter(maskImageName, "MI", "Mask Image", GH_ParamAccess.list);
            pManager.AddIntegerParameter(inferenceStepsName, "NIS", "Inference Steps", GH_ParamAccess.list);
            pManager.AddNumberParameter(guidanceScaleName, "GS", "Guidance Scale", GH_ParamAccess.list);
            pManager.AddIntegerParameter(resultsPerPromptName, "NRPP", "Number of results per prompt", GH_ParamAccess.list);
            pManager.AddBooleanParameter(runName, "R", "Run", GH_ParamAccess.item);
            pManager.AddTextParameter(endpointName, "EP", "End Point(default " + defaultEndPoint + ")", GH_ParamAccess.item);

            // Lets the endpoint input stay unconnected, in which case endpoint stays an empty
            // string and the default name is used.
            Params.Input[Params.IndexOfInputParam(endpointName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(generatedImageName, "GI", "Generated Images", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                bool run = false;
                DA.GetData(runName, ref run);
                if (run)
                {
                    string endpoint = "";
                    ///this is to support change in endpoint
                    DA.GetData(endpointName, ref endpoint);
                    // Example: with no endpoint input the request goes to url +
                    // "test-inpainting-end-point-1", and the input "abc" gives url + "abc".
                    if (endpoint == "")
                        endpoint = url + defaultEndPoint;
                    else
                        endpoint = url + endpoint;
                    Message = "Running";
                    output.Clear();
                    //we will take list count for all lists, then create a sagemaker request for each prompt, image and mask image

                    // keep them separate, as we will make a request for every prompt.
                    List<String> prompts = new List<String>();
                    List<String> images = new List<String>();
                    List<String> maskImages = new List<String>();
                    List<int> inferenceSteps = new List<int>();
                    List<double> guidanceScales = new List<double>();
                    List<int> resultsPerPrompt = new List<int>();

                    // Prompts drive the loop and the same index is read from every list, so each
                    // of the other lists needs at least as many items as prompts, or indexing
                    // throws and the catch block reports it.
                    DA.GetDataList(promptName, prompts);
                    DA.GetDataList(imageName, images);
                    DA.GetDataList(maskImageName, maskImages);
                    DA.GetDataList(inferenceStepsName, inferenceSteps);
                    DA.GetDataList(guidanceScaleName, guidanceScales);
                    DA.GetDataList(resultsPerPromptName, resultsPerPrompt);

                    //process properties as a sagemaker request
                    for (int i = 0; i < prompts.Count; i++)
                    {
                        var sageMaker = new SageMakerRequest();

                        sageMaker.Prompt = prompts[i];
                        sageMaker.Image = images[i];
                        sageMaker.MaskImage = maskImages[i];
                        sageMaker.NumInferenceSteps = inferenceSteps[i];
                        sageMaker.GuidanceScale = guidanceScales[i];
                        sageMaker.NumResultsPerPrompt = resultsPerPrompt[i];


                        // Wait blocks the solve until this call finishes, so the requests never
                        // overlap.
                        var task = Task.Run(() => SyncHelper.CallSageMaker(sageMaker, endpoint, RhinoHelper.PluginConfig));

                        // we need the return before we move forward
                        task.Wait();

                        foreach (var item in task.Result.GeneratedImages)
                        {
                            //add back to the solution
                            output.Add(item);
                        }
                    }
                    Message = "Done " + DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern);
                }
                // Runs whether or not run is true, so it sends out either fresh or earlier
                // results, and it is skipped if anything above threw.
                DA.SetDataList(generatedImageName, output);
            }
            catch (Exception e)
            {
                // An exception from any request, which Wait wraps in an AggregateException, stops
                // the whole solve, and images from earlier prompts stay in output without being
                // set.
                GrasshopperHelper.WriteError("SageMaker Component Error: " + e.Message);
            }
        }
    }
}
