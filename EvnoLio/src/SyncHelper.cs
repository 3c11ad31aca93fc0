/*
 * Gives the rest of the plugin one static entry point for its remote operations. Each method
 * awaits a single call on one of ten service objects and returns that call's result unchanged,
 * adding no logic of its own. The services live in static fields and are shared by every caller,
 * so no setup call is needed before use. Arguments, defaults and the IPluginConfiguration are
 * forwarded as given, and any exception a service raises reaches the caller through the await.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Zensavo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvnoLio
{
    /// <summary>
    /// As a static class it keeps no per-caller state beyond the shared service fields below.
    /// </summary>
    public static class SyncHelper
    {
        /// <summary>
        /// All ten services are built by the type's static initialisation before any member is
        /// used; if one of these constructors throws, the type fails to initialise and every
        /// SyncHelper method then throws TypeInitializationException.
        /// </summary>
        private static readonly WallService wallService = new WallService();
        private static readonly OrganizationService organizationService = new OrganizationService();
        private static readonly AuthService authService = new AuthService();
        private static readonly ProjectService projectService = new ProjectService();
        private static readonly ActionService actionService = new ActionService();
        private static readonly VariantDataService variantDataService = new VariantDataService();
        private static readonly FurnitureService furnitureService = new FurnitureService();
        private static readonly PlanTemplateService planTemplateService = new PlanTemplateService();
        private static readonly JobService jobService = new JobService();
        /// <summary>
        /// Only CallSageMaker uses this service.
        /// </summary>
        private static readonly SageMakerService sageMakerService = new SageMakerService();

        /// <summary>
        /// Overload with an organisation id; the overload further down without one forwards to the
        /// service's two-argument method.
        /// </summary>
        public static async Task<FurnitureObject> CreateFurnitureObject(string organizationId, string name, IPluginConfiguration plugin)
        {
            return await furnitureService.CreateFurnitureObject(organizationId, name, plugin);
        }
        /// <summary>
        /// Returns whatever boolean the project service reports for this configuration; no version
        /// logic lives here.
        /// </summary>
        public static async Task<bool> CheckPluginVersion(IPluginConfiguration plugin)
        {
            return await projectService.CheckPluginVersion(plugin);
        }
        /// <summary>
        /// user defaults to null and is forwarded as is, so the service decides what a missing user
        /// means.
        /// </summary>
        public static async Task<ZensavoUser> GetUser(IPluginConfiguration plugin, User user = null)
        {
            return await organizationService.GetUser(plugin, user);
        }
        public static async Task<List<Organization>> GetOrganizations(IPluginConfiguration plugin, ZensavoUser zensavoUser = null)
        {
            return await organizationService.GetOrganizations(plugin, zensavoUser);
        }
        /// <summary>
        /// Project, variant and manifest reads, and variant creation, all go to the one shared
        /// ProjectService.
        /// </summary>
        public static async Task<List<Project>> FetchProjects(string orgId, IPluginConfiguration plugin)
        {
            return await projectService.FetchProjects(orgId, plugin);
        }
        public static async Task<Project> FetchProject(string id, IPluginConfiguration plugin)
        {
            return await projectService.FetchProject(id, plugin);
        }
        public static async Task<List<Variant>> FetchVariants(string projectId, IPluginConfiguration plugin)
        {
            return await projectService.FetchVariants(projectId, plugin);
        }
        public static async Task<Variant> CreateVariant(string projectId, string name, IPluginConfiguration plugin)
        {
            return await projectService.CreateVariant(projectId, name, plugin);
        }
        /// <summary>
        /// Takes a full URL rather than an id and passes it through as given.
        /// </summary>
        public static async Task<VariantData> FetchVariantDataFromUrl(string url, IPluginConfiguration plugin)
        {
            return await variantDataService.FetchVariantDataFromUrl(url, plugin);
        }

        /// <summary>
        /// variantDataInfos and dataPaths are passed on together unchanged; the keys of the
        /// returned map are chosen by the service.
        /// </summary>
        public static async Task<Dictionary<string, VariantData>> FetchInputVariantData(List<VariantDataInfo> variantDataInfos, string[] dataPaths, IPluginConfiguration plugin)
        {
            return await variantDataService.FetchInputVariantData(variantDataInfos, dataPaths, plugin);
        }
        public static async Task<StoryHeight> FetchStoryHeights(string storyHeightUrl, IPluginConfiguration plugin)
        {
            return await variantDataService.FetchStoryHeights(storyHeightUrl, plugin);
        }
        public static async Task<List<PlanTemplateId>> FetchPlanTemplateList(string organizationId, List<string> tagList, IPluginConfiguration plugin)
        {
            return await planTemplateService.FetchPlanTemplateList(organizationId, tagList, plugin);
        }
        public static async Task<PlanTemplate> FetchPlanTemplate(string planTemplateId, IPluginConfiguration plugin)
        {
            return await planTemplateService.FetchPlanTemplate(planTemplateId, plugin);
        }

        /// <summary>
        /// These plan-object methods go to the furniture service and return FurnitureObject values.
        /// </summary>
        public static async Task<FurnitureObject> FetchPlanObject(string id, IPluginConfiguration plugin)
        {
            return await furnitureService.FetchPlanObject(id, plugin);
        }

        /// <summary>
        /// Overload without an organisation id; the next one puts it in front of tagFilter, and C#
        /// picks between them by argument count.
        /// </summary>
        public static async Task<List<FurnitureObject>> FetchPlanObjects(string tagFilter, IPluginConfiguration plugin)
        {
            return await furnitureService.FetchPlanObjects(tagFilter, plugin);
        }
        public static async Task<List<FurnitureObject>> FetchPlanObjects(string organizationId, string tagFilter, IPluginConfiguration plugin)
        {
            return await furnitureService.FetchPlanObjects(organizationId, tagFilter, plugin);
        }

        /// <summary>
        /// Takes a project id, not a variant id.
        /// </summary>
        public static async Task<List<FurnitureObject>> FetchPlanObjectTemplate(string projectId, IPluginConfiguration plugin)
        {
            return await furnitureService.FetchPlanObjectTemplate(projectId, plugin);
        }

        public static async Task<Variant> FetchVariant(string variantId, IPluginConfiguration plugin)
        {
            return await projectService.FetchVariant(variantId, plugin);
        }
        /// <summary>
        /// Manifest entries come back as VariantDataInfo, the same type that FetchInputVariantData
        /// and DownloadDefaultWallWidths take.
        /// </summary>
        public static async Task<List<VariantDataInfo>> FetchManifestData(string variantId, IPluginConfiguration plugin)
        {
            return await projectService.FetchManifestData(variantId, plugin);
        }
        public static async Task<string> UploadFurnitureObject(FurnitureObject furnitureObject, IPluginConfiguration plugin)
        {
            return await furnitureService.UploadFurnitureObject(furnitureObject, plugin);
        }
        /// <summary>
        /// Sends a whole map of VariantData for one variant in a single call.
        /// </summary>
        public static async Task<string> UploadBuildingMassAndGroup(string variantId, Dictionary<string, VariantData> variantDatas, IPluginConfiguration plugin)
        {
            return await variantDataService.UploadBuildingMassAndGroup(variantId, variantDatas, plugin);
        }

        /// <summary>
        /// Batch overload: setProgress is handed to the service, which decides when it is invoked.
        /// </summary>
        public static async Task<List<string>> UploadVariantData(string variantId, List<string> dataPaths, Dictionary<string, VariantData> variantDatas, Action<bool, int, string> setProgress, IPluginConfiguration plugin)
        {
            return await variantDataService.UploadVariantData(variantId, dataPaths, variantDatas, setProgress, plugin);
        }
        /// <summary>
        /// zensavoAction defaults to null and is passed on unchanged.
        /// </summary>
        public static async Task<string> UploadVariantData(string variantId, string dataPath, VariantData variantData, IPluginConfiguration plugin, ZensavoAction zensavoAction = null)
        {
            return await variantDataService.UploadVariantData(variantId, dataPath, variantData, plugin, zensavoAction);
        }
        /// <summary>
        /// Resolves a name to an id through the organisation service; UploadPlanTemplate below also
        /// takes an organisation name rather than an id.
        /// </summary>
        public static async Task<string> GetOrganizationId(string organizationName, IPluginConfiguration plugin)
        {
            return await organizationService.GetOrganizationId(organizationName, plugin);
        }

        public static async Task<string> UploadPlanTemplate(PlanTemplate planTemplate, string organizationName, IPluginConfiguration plugin)
        {
            return await planTemplateService.UploadPlanTemplate(planTemplate, organizationName, plugin);
        }

        /// <summary>
        /// Same template upload without an organisation name, routed to a separate service method.
        /// </summary>
        public static async Task<string> UploadPlanTemplateUser(PlanTemplate planTemplate, IPluginConfiguration plugin)
        {
            return await planTemplateService.UploadPlanTemplateUser(planTemplate, plugin);
        }

        /// <summary>
        /// Sends the full list of templates for one variant in one call.
        /// </summary>
        public static async Task<string> UpdatePlanTemplates(string variantId, List<PlanTemplate> planTemplates, IPluginConfiguration plugin)
        {
            return await planTemplateService.UpdatePlanTemplates(variantId, planTemplates, plugin);
        }
        public static async Task<List<PlanTemplate>> FetchPlanTemplatesFromVariant(string variantId, IPluginConfiguration plugin)
        {
            return await planTemplateService.FetchPlanTemplatesFromVariant(variantId, plugin);
        }

        /// <summary>
        /// transformWindows maps a window list and its Story to a new window list; this method
        /// never calls it, only passes it on.
        /// </summary>
        public static async Task<List<string>> UploadWindowsToPlanTemplates(string variantId, WindowUploadPayload payload, Func<List<Window>, Story, List<Window>> transformWindows, IPluginConfiguration plugin)
        {
            return await planTemplateService.UploadWindowsToPlanTemplates(variantId, payload, transformWindows, plugin);
        }
        /// <summary>
        /// Same shape as the window upload, for PlanBalcony lists.
        /// </summary>
        public static async Task<List<string>> UploadBalconiesToPlanTemplates(string variantId, BalconyUploadPayload payload, Func<List<PlanBalcony>, Story, List<PlanBalcony>> transformBalconies, IPluginConfiguration plugin)
        {
            return await planTemplateService.UploadBalconiesToPlanTemplates(variantId, payload, transformBalconies, plugin);
        }

        /// <summary>
        /// These variant edits go to the variant data service, each with a payload object built by
        /// the caller.
        /// </summary>
        public static async Task<string> UploadStoryHeight(string variantId, StoryHeightPayLoad storyHeight, IPluginConfiguration plugin)
        {
            return await variantDataService.UploadStoryHeight(variantId, storyHeight, plugin);
        }
        public static async Task<string> AssignProgram(string variantId, AssignProgramPayload programPayload, IPluginConfiguration plugin)
        {
            return await variantDataService.AssignProgram(variantId, programPayload, plugin);
        }
        public static async Task<string> AssignSpaceType(string variantId, SetSpaceTypePayload spaceTypePayload, IPluginConfiguration plugin)
        {
            return await variantDataService.AssignSpaceType(variantId, spaceTypePayload, plugin);
        }
        /// <summary>
        /// The only upload sent through the wall service; the wall-width downloads further down
        /// share it.
        /// </summary>
        public static async Task<string> UploadWallGuideSegments(string variantId, WallGuideSegmentPayload wallGuideSegments, IPluginConfiguration plugin)
        {
            return await wallService.UploadWallGuideSegments(variantId, wallGuideSegments, plugin);
        }
        /// <summary>
        /// WaitForAction takes an action id rather than an action, so a caller must have the id
        /// before it can wait.
        /// </summary>
        public static async Task<string> UploadAction(string variantId, ZensavoAction action, IPluginConfiguration plugin)
        {
            return await actionService.UploadAction(variantId, action, plugin);
        }
        /// <summary>
        /// onStatus defaults to null and is forwarded unchanged.
        /// </summary>
        public static async Task<string> WaitForAction(string actionId, IPluginConfiguration plugin, Action<string> onStatus = null)
        {
            return await actionService.WaitForAction(actionId, plugin, onStatus);
        }
        public static async Task<string> RemoveStoryPlans(string variantId, RemoveStoryPlansPayload removeStoryPlans, IPluginConfiguration plugin)
        {
            return await variantDataService.RemoveStoryPlans(variantId, removeStoryPlans, plugin);
        }
        /// <summary>
        /// Unlike its neighbours it yields no value, only completion or the service's exception.
        /// </summary>
        public static async Task UploadBuildingName(string variantId, BuildingName buildingName, IPluginConfiguration plugin)
        {
            await variantDataService.UploadBuildingName(variantId, buildingName, plugin);
        }

        /// <summary>
        /// Overload without an organisation id; see the one at the top.
        /// </summary>
        public static async Task<FurnitureObject> CreateFurnitureObject(string name, IPluginConfiguration plugin)
        {
            return await furnitureService.CreateFurnitureObject(name, plugin);
        }

        /// <summary>
        /// Authentication calls; the three below are internal, so only code in this assembly can
        /// exchange codes, read user info or refresh tokens.
        /// </summary>
        public static async Task<string> PollSSO(IPluginConfiguration plugin)
        {
            return await authService.PollSSO(plugin);
        }
        internal static async Task<CognitoAccessToken> ExchangeSSOCode(string code, IPluginConfiguration plugin)
        {
            return await authService.ExchangeSSOCode(code, plugin);
        }
        internal static async Task<Oauth2UserInfo> GetOauth2UserInfo(string accessToken, IPluginConfiguration plugin)
        {
            return await authService.GetOauth2UserInfo(accessToken, plugin);
        }
        internal static async Task<CognitoAccessToken> RefreshAccessToken(string refreshToken, IPluginConfiguration plugin)
        {
            return await authService.RefreshAccessToken(refreshToken, plugin);
        }

        /// <summary>
        /// Takes both the Variant and a VariantDataInfo list such as FetchManifestData returns.
        /// </summary>
        public static async Task<Dictionary<string, WallDefaultWidth>> DownloadDefaultWallWidths(Variant variant, List<VariantDataInfo> variantDataInfos, IPluginConfiguration plugin)
        {
            return await wallService.DownloadDefaultWallWidths(variant, variantDataInfos, plugin);
        }

        public static async Task<WallDefaultWidth> FetchWallDefaultWidthFromUrl(string url, IPluginConfiguration plugin)
        {
            return await wallService.FetchWallDefaultWidthFromUrl(url, plugin);
        }

        #region GeneratePlan V2 API

        /// <summary>
        /// Starts a generation job; the other GeneratePlan methods take a job id as a string.
        /// </summary>
        public static async Task<GeneratePlanJob> StartGeneratePlan(GeneratePlan request, IPluginConfiguration plugin)
        {
            return await jobService.StartGeneratePlan(request, plugin);
        }

        /// <summary>
        /// Forwards to the job service's general GetJob.
        /// </summary>
        public static async Task<GeneratePlanJob> GetGeneratePlanJob(string jobId, IPluginConfiguration plugin)
        {
            return await jobService.GetJob(jobId, plugin);
        }

        /// <summary>
        /// limit defaults to 16, and ownerId and visibility to null, all forwarded; the
        /// cancellation token is fixed to default, so unlike the two methods below this call cannot
        /// be cancelled through here.
        /// </summary>
        public static async Task<List<GeneratePlanResult>> GetGeneratePlanResults(string jobId, IPluginConfiguration plugin, int limit = 16, string ownerId = null, string visibility = null)
        {
            return await jobService.GetJobResults(jobId, plugin, limit, ownerId, visibility, default(System.Threading.CancellationToken));
        }

        /// <summary>
        /// limit has no default here and organizationId is required; the caller's cancellation
        /// token is passed through.
        /// </summary>
        public static async Task<MultiScopeGeneratePlanResults> GetGeneratePlanResultsMultiScope(string jobId, IPluginConfiguration plugin, int limit, string organizationId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await jobService.GetJobResultsMultiScope(jobId, plugin, limit, organizationId, cancellationToken);
        }

        /// <summary>
        /// Fetches one result by job id and result id, with an optional cancellation token.
        /// </summary>
        public static async Task<GeneratePlanResult> GetGeneratePlanResult(string jobId, string resultId, IPluginConfiguration plugin, System.Threading.CancellationToken cancellationToken = default)
        {
            return await jobService.GetJobResult(jobId, resultId, plugin, cancellationToken);
        }

        #endregion

        /// <summary>
        /// The url is chosen by the caller and forwarded unchanged with the request.
        /// </summary>
        public static async Task<SageMakerResponse> CallSageMaker(SageMakerRequest sageMaker, string url, IPluginConfiguration plugin)
        {
            return await sageMakerService.CallSageMaker(sageMaker, url, plugin);
        }
    }
}
