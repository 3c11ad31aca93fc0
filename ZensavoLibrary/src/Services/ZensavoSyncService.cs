/*
 * Keeps the Zensavo layers of a Rhino document and a remote variant in step, with all UI feedback
 * sent through the delegates stored at construction. A full sync does these steps in order. It
 * reads the dirty layers and fetches the remote input data. It compares that remote data with the
 * cached input state in _state.InputVariantData, and asks the user when both sides changed the
 * same path. It merges local and remote changes into that cache, rewrites the layers from it, and
 * then uploads. Story walls and windows are uploaded only when _state.OutputVariantData holds
 * buildings and stories, which DownloadOutputVariantData fills, since layer names are mapped to
 * ids through that data. Building masses that are meshes with a SourceId are kept on a locked
 * child layer, added back when layers are read and removed from the copy sent in an upload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvnoLio;
using EvnoLio.Geometry;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using GeometryBase = EvnoLio.Geometry.GeometryBase;
using Mesh = EvnoLio.Geometry.Mesh;
using Polyline = EvnoLio.Geometry.Polyline;

namespace Zensavo.Services
{
    /// <summary>
    /// Keeps the document's Zensavo layers and the panel state in step with the remote variant. All
    /// UI feedback goes through the delegates passed to the constructor, so this class never
    /// touches panel controls directly.
    /// </summary>
    public class ZensavoSyncService
    {
        /// <summary>
        /// Every layer read, layer write, undo record and redraw in this class goes through this
        /// one document.
        /// </summary>
        private readonly RhinoDoc _rhinoDoc;
        private readonly ZensavoPanelState _state;
        /// <summary>
        /// The calls in this class pass true with a percent and a message while work runs, and
        /// false, 0 and an empty string to hide progress.
        /// </summary>
        private readonly Action<SyncStatus> _setSyncStatus;
        private readonly Action<bool, int, string> _setProgress;
        private readonly Action<bool> _setControlsEnabled;
        private readonly Action<string, string> _showError;
        /// <summary>
        /// When this returns false, the full sync stops before any geometry is checked, read or
        /// sent.
        /// </summary>
        private readonly Func<bool> _checkDocumentValidUnits;
        private readonly Action _updateStatusControl;
        /// <summary>
        /// Awaited only after a successful upload in the full sync, once the dirty state has been
        /// cleared.
        /// </summary>
        private readonly Func<Task> _refreshProjects;

        /// <summary>
        /// This is the only data path that gets web mass handling, in reading, in writing and in
        /// the upload copy.
        /// </summary>
        private const string buildingMassDataPath = "inputs/building_mass";

        /// <summary>
        /// No argument is checked for null, so a null delegate throws only when the code path that
        /// calls it runs.
        /// </summary>
        public ZensavoSyncService(RhinoDoc rhinoDoc, ZensavoPanelState state, Action<SyncStatus> setSyncStatus, Action<bool, int, string> setProgress, Action<bool> setControlsEnabled, Action<string, string> showError, Func<bool> checkDocumentValidUnits, Action updateStatusControl, Func<Task> refreshProjects)
        {
            _rhinoDoc = rhinoDoc;
            _state = state;
            _setSyncStatus = setSyncStatus;
            _setProgress = setProgress;
            _setControlsEnabled = setControlsEnabled;
            _showError = showError;
            _checkDocumentValidUnits = checkDocumentValidUnits;
            _updateStatusControl = updateStatusControl;
            _refreshProjects = refreshProjects;
        }

        /// <summary>
        /// ToArray returns a new array, so callers can go on using it after the dirty set is
        /// cleared or changed.
        /// </summary>
        public string[] GetDirtyLayers() => _state.DirtyLayers.ToArray();

        /// <summary>
        /// Resets the dirty layer set and both upload flags together, so the next sync sees no
        /// local changes.
        /// </summary>
        public void ClearDirtyLayers()
        {
            _state.DirtyLayers.Clear();
            _state.DirtyStoryWalls = false;
            _state.DirtyWindows = false;
        }

        /// <summary>
        /// The full sync runs in this order: validate, resolve conflicts against remote, rewrite
        /// the Zensavo layers, then upload local changes. It returns the action ids from the upload,
        /// or an empty list when it stops early or has nothing to send.
        /// </summary>
        public async Task<List<string>> SyncInputVariantData()
        {
            // Nullable so that the finally block ends only a record that was actually begun. The
            // early returns below sit inside the try, so they still close it.
            uint? undoRecord = null;
            try
            {
                undoRecord = _rhinoDoc.BeginUndoRecord("Zensavo Sync");

                if (_state.Variant == null) return new List<string>();

                if (!_checkDocumentValidUnits()) return new List<string>();

                Layer zensavoLayer = LayerHelper.FindZensavoLayer(_rhinoDoc);

                // The dirty layer paths are checked first. A failed check stops the sync with
                // nothing fetched, written or sent, and the dirty state kept.
                if (!ValidGeometryHelper.CheckGeometry(_rhinoDoc, GetDirtyLayers(), ValidGeometryHelper.InvalidGeometry, zensavoLayer))
                {
                    return new List<string>();
                }

                // Several dirty layers can map to the same data path. For example, two sublayers
                // that both translate to one input path become a single entry through Distinct.
                List<string> localChangedInputDataPaths = GetDirtyLayers().Select(layerPath => LayerHelper.TranslateLayerPathToDataPath(layerPath)).Distinct().ToList();

                LogHelper.Debug("Local changes: " + string.Join(", ", localChangedInputDataPaths), "[Zensavo] ");

                (bool conflictResolved, localChangedInputDataPaths) = await ResolveConflicts(localChangedInputDataPaths);
                if (!conflictResolved) return new List<string>();

                // The layers are rewritten from the merged cache even when nothing is uploaded
                // afterwards, so remote changes and the user's choice always reach the document.
                WriteInputVariantDataToRhino(_state.InputVariantData);

                // Reached when nothing was dirty or when every local change was dropped in favour
                // of remote. The sync is then finished without any upload.
                if (localChangedInputDataPaths.Count == 0)
                {
                    ClearDirtyLayers();
                    _setProgress(false, 0, "");
                    _setSyncStatus(SyncStatus.Synced);
                    _rhinoDoc.Views.Redraw();
                    return new List<string>();
                }

                // The flags are copied before the upload.
                bool uploadStoryWalls = _state.DirtyStoryWalls;
                bool uploadWindows = _state.DirtyWindows;

                // Story walls and windows go first inside this call, and each can throw. In that
                // case the dirty state below is never cleared.
                var actionIds = await UploadInputVariantData(localChangedInputDataPaths, uploadStoryWalls, uploadWindows);
                // The dirty state is cleared after the upload, not before it. If the upload
                // throws, these local changes stay marked dirty for the next sync.
                ClearDirtyLayers();
                // The dirty state is already cleared here, so a failure while refreshing does not
                // mark the uploaded changes dirty again.
                await _refreshProjects();

                return actionIds;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (undoRecord.HasValue) _rhinoDoc.EndUndoRecord(undoRecord.Value);
            }
        }

        /// <summary>
        /// Sends story walls, then windows, then the main input data, and collects the action id of
        /// every request in one list. A null dataPaths is passed through to SyncHelper unchanged.
        /// Each of the two extra uploads needs both its argument flag and its state setting to be
        /// true.
        /// </summary>
        public async Task<List<string>> UploadInputVariantData(List<string> dataPaths = null, bool uploadStoryWalls = false, bool uploadWindows = false)
        {
            // The upload event is tracked before the variant check, so it is recorded even when
            // nothing is sent.
            AnalyticsHelper.Track("upload", null);
            var actionIds = new List<string>();

            if (_state.Variant == null) return actionIds;

            if (uploadStoryWalls && _state.WorkWithStoryWalls) await UploadStoryWalls(actionIds);
            if (uploadWindows && _state.WorkWithWindows) await UploadWindows(actionIds);

            // The status changes only after the story wall and window uploads, which show their
            // own progress messages.
            _setSyncStatus(SyncStatus.UploadingInput);
            _setProgress(true, 0, "Sending geometry");
            // This is the cached dictionary itself, not a copy. The web mass filter below builds a
            // new dictionary when it has to change anything.
            Dictionary<string, VariantData> indexedVariantData = _state.InputVariantData;

            // Only records analytics events for the context geometry and changes no data.
            TrackHiddenGeometry(indexedVariantData);

            // The state keeps its web masses, because WithoutWebMasses returns a filtered copy
            // rather than editing the cache.
            actionIds.AddRange(await SyncHelper.UploadVariantData(_state.Variant.Id, dataPaths, WithoutWebMasses(indexedVariantData), (enabled, progress, message) => _setProgress(enabled, progress, message), RhinoHelper.PluginConfig));

            return actionIds;
        }

        /// <summary>
        /// Refreshes only the inputs/groups entry of the cached input data from the remote
        /// manifest. Any failure sets the Error status, hides progress, logs the exception and
        /// rethrows it to the caller.
        /// </summary>
        public async Task DownloadInputGroups()
        {
            try
            {
                string groups = "inputs/groups";
                // _state.Variant is used without a null check. A missing variant throws here, and
                // the catch below handles it.
                List<VariantDataInfo> variantDataInfos = await SyncHelper.FetchManifestData(_state.Variant.Id, RhinoHelper.PluginConfig);
                // The single-path filter means only the groups entry is fetched. Progress from
                // this fetch runs from 0 to 50.
                var remoteInputVariantData = await FetchRemoteInputVariantData((int progress) => { _setProgress(true, progress, "Receiving geometry"); }, variantDataInfos, new[] { groups });

                // When the manifest has no groups entry, the cached groups value is left as it
                // was.
                if (remoteInputVariantData.ContainsKey(groups))
                {
                    if (_state.InputVariantData.ContainsKey(groups)) _state.InputVariantData[groups] = remoteInputVariantData[groups];
                    else _state.InputVariantData.Add(groups, remoteInputVariantData[groups]);
                }
            }
            catch (Exception ex)
            {
                _setSyncStatus(SyncStatus.Error);
                Logging.CaptureException(ex);
                LogHelper.WriteError("DownloadInputGroups failed " + ex.Message, "[Zensavo] ");
                _setProgress(false, 0, "");
                throw;
            }
        }

        /// <summary>
        /// Downloads every output path listed in the manifest and replaces _state.OutputVariantData
        /// with the result. A supplied manifest cache skips the manifest request. Errors are
        /// reported through _showError and not rethrown, and the finally block sets the Synced
        /// status even after a failure.
        /// </summary>
        public async Task DownloadOutputVariantData(List<VariantDataInfo> variantDataInfoCache = null, Action<Dictionary<string, VariantData>> writeOutputCallback = null)
        {
            // Returning before the controls are disabled leaves the UI untouched when there is no
            // variant.
            if (_state.Variant == null) return;

            _setSyncStatus(SyncStatus.DownloadingOutput);
            _setControlsEnabled(false);

            try
            {
                int startProgress = 0;
                _setProgress(true, startProgress, "Receiving geometry");
                ConcurrentDictionary<string, VariantData> variantDatas = new ConcurrentDictionary<string, VariantData>();

                List<VariantDataInfo> variantDataInfos = variantDataInfoCache ?? await SyncHelper.FetchManifestData(_state.Variant.Id, RhinoHelper.PluginConfig);
                // Only manifest entries whose path appears in the pipeline's output path list are
                // kept.
                variantDataInfos = variantDataInfos.Where(variantDataInfo => Pipeline.VARIANT_DATA_OUTPUT_PATHS.Contains(variantDataInfo.Path)).ToList();

                int totalCount = variantDataInfos.Count;
                int fetchedCount = 0;

                // All entries are fetched at the same time, so results go into a concurrent
                // dictionary and the counter is raised with Interlocked. With startProgress 0 and
                // 4 entries, the third finished fetch reports 0 + 3/4 × 100 = 75. With no entries
                // the lambda never runs, so the division never happens.
                await Task.WhenAll(variantDataInfos.Select(async variantDataInfo =>
                {
                    var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url, RhinoHelper.PluginConfig);
                    variantDatas[variantDataInfo.Path] = variantData;
                    int currentCount = Interlocked.Increment(ref fetchedCount);
                    _setProgress(true, Convert.ToInt32(startProgress + ((1.0 * currentCount / totalCount) * (100 - startProgress))), "Receiving geometry");
                }));

                // Copied into a plain dictionary, which replaces the whole previous output set,
                // including paths missing from this download.
                var resultDatas = new Dictionary<string, VariantData>(variantDatas);
                _state.OutputVariantData = resultDatas;

                string groups = "inputs/groups";
                // When the downloaded set has a groups entry, the cached input groups are updated
                // from it as well.
                if (resultDatas.ContainsKey(groups))
                {
                    if (_state.InputVariantData.ContainsKey(groups)) _state.InputVariantData[groups] = resultDatas[groups];
                    else _state.InputVariantData.Add(groups, resultDatas[groups]);
                }

                // The project is fetched again only when it has no programs. A null _state.Project
                // throws here and ends in the catch below.
                if (_state.Project.Programs == null || _state.Project.Programs.Count == 0)
                {
                    _state.Project = await SyncHelper.FetchProject(_state.Project.Id, RhinoHelper.PluginConfig);
                }

                // The callback receives the same dictionary instance that was just stored in the
                // state.
                writeOutputCallback?.Invoke(resultDatas);
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
                _showError("DownloadOutputVariantData failed to download data", ex.Message);
            }
            finally
            {
                _setProgress(false, 0, "");
                _setSyncStatus(SyncStatus.Synced);
                _setControlsEnabled(true);
            }

            // Runs after an error as well, because the catch does not rethrow.
            _rhinoDoc.Views.Redraw();
        }

        /// <summary>
        /// Reads input data from the document's layers, walking the pipeline's input paths in their
        /// order. The result is keyed by the pipeline path, but the dataPaths filter is checked
        /// against the filtered form of that path. A null filter reads every path, while an empty
        /// list reads none. A path whose layer is missing is left out.
        /// </summary>
        public Dictionary<string, VariantData> FetchLocalInputVariantData(List<string> dataPaths = null)
        {
            var localVariantData = new Dictionary<string, VariantData>();

            foreach (var dataPath in Pipeline.VARIANT_DATA_INPUT_PATHS)
            {
                var filterDataPath = Pipeline.FilterInputOutputPath(dataPath);
                if (dataPaths != null && dataPaths.Contains(filterDataPath) == false)
                {
                    continue;
                }

                // This creates the root Zensavo layer if it does not exist yet, so even a read-only
                // pass can add a layer.
                Layer rootZensavoLayer = LayerHelper.FindOrCreateZensavoLayer(_rhinoDoc);
                // A missing sublayer is skipped, so that path is absent from the result rather
                // than sent as empty.
                Layer subLayer = LayerHelper.FindLayerForDataPath(_rhinoDoc, rootZensavoLayer, dataPath);

                if (subLayer == null)
                {
                    continue;
                }

                VariantData variantData;
                switch (dataPath)
                {
                    case "inputs/groups":
                        // Groups are read together with the cached input data, so the result
                        // depends on what _state.InputVariantData holds at this point.
                        variantData = LayerHelper.GetRhinoLayerGeometryToInputGroupVariantData(_rhinoDoc, _state.InputVariantData, subLayer);
                        break;
                    case "inputs/context":
                        variantData = LayerHelper.GetRhinoLayerGeometryToContextVariantData(_rhinoDoc, subLayer, Pipeline.FindTypeForDataPath(dataPath), _state.LayerSettings);
                        break;
                    case "inputs/site_boundary":
                        variantData = SiteBoundaryHelper.ToVariantData(_rhinoDoc, subLayer);
                        // An empty site boundary is dropped only when all paths are read. When the
                        // boundary path is asked for by name, the empty value is returned.
                        if (dataPaths == null && SiteBoundaryHelper.IsEmpty(variantData)) variantData = null;
                        break;
                    default:
                        variantData = LayerHelper.GetRhinoLayerGeometryToVariantData(_rhinoDoc, subLayer, Pipeline.FindTypeForDataPath(dataPath));
                        break;
                }

                // Runs before the null check, which is harmless because ReattachWebMasses returns
                // at once for a null or non-list value.
                if (dataPath == buildingMassDataPath) ReattachWebMasses(variantData, subLayer);

                if (variantData != null)
                {
                    localVariantData.Add(dataPath, variantData);
                }
            }

            return localVariantData;
        }

        /// <summary>
        /// Fetches the manifest's input entries, optionally limited to the given paths, all at the
        /// same time. Progress covers only 0 to 50. For example, 4 entries report 25 after the
        /// second one finishes, and an empty list reports nothing. If any fetch throws, WhenAll
        /// throws and no partial dictionary is returned.
        /// </summary>
        public async Task<Dictionary<string, VariantData>> FetchRemoteInputVariantData(Action<int> onProgress, List<VariantDataInfo> variantDataInfos, string[] dataPaths = null)
        {
            var remoteVariantData = new ConcurrentDictionary<string, VariantData>();

            var inputVariantDataInfos = variantDataInfos
                .Where(variantDataInfo => Pipeline.VARIANT_DATA_INPUT_PATHS.Contains(variantDataInfo.Path))
                .Where(variantDataInfo => dataPaths == null || dataPaths.Contains(variantDataInfo.Path))
                .ToList();

            int fetchedCount = 0;
            int totalCount = inputVariantDataInfos.Count;

            await Task.WhenAll(inputVariantDataInfos.Select(async variantDataInfo =>
            {
                var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url, RhinoHelper.PluginConfig);
                // Results are keyed by manifest path, so a path listed twice keeps whichever fetch
                // finished last.
                remoteVariantData[variantDataInfo.Path] = variantData;

                int currentCount = Interlocked.Increment(ref fetchedCount);
                onProgress(Convert.ToInt32(1.0 * currentCount / totalCount * 50));
            }));

            return new Dictionary<string, VariantData>(remoteVariantData);
        }

        /// <summary>
        /// Overwrites or adds each given key and leaves keys it is not given as they were. A null
        /// value is stored as it is, and WriteInputVariantDataToRhino skips null values.
        /// </summary>
        public void SetAndMergeInputVariantData(Dictionary<string, VariantData> variantData)
        {
            foreach (var dataPath in variantData.Keys)
            {
                _state.InputVariantData[dataPath] = variantData[dataPath];
            }
        }

        /// <summary>
        /// Rebuilds the input layers under the Zensavo layer from the given dictionary.
        /// _state.IsWritingToRhino is true for the whole rewrite. Any exception is logged and
        /// swallowed, so the flag is still reset, but the layers may be only partly rewritten.
        /// </summary>
        public void WriteInputVariantDataToRhino(Dictionary<string, VariantData> indexedVariantData)
        {
            _state.IsWritingToRhino = true;

            try
            {
                LayerHelper.PrepareZensavoLayers(_rhinoDoc, _state.LayerSettings);

                // The existing Zensavo layer's sublayer settings are captured before the input
                // layers are deleted, and restored after the rewrite.
                Layer originalZensavoLayer = LayerHelper.FindLayerByFullPath(_rhinoDoc, LayerHelper.zensavoLayerName);
                _state.LayerSettings.RememberSublayerMetaData(originalZensavoLayer);
                _state.LayerSettings.ClearInUse();

                Layer zensavoLayer = LayerHelper.FindOrCreateZensavoLayer(_rhinoDoc);

                // The old input layers are deleted from the layer found before
                // FindOrCreateZensavoLayer ran. Their metadata was already captured above.
                LayerHelper.DeleteInputLayers(_rhinoDoc, originalZensavoLayer);

                // Sorting the keys gives a fixed write order whatever the dictionary's insertion
                // order is.
                foreach (string dataPath in indexedVariantData.Keys.OrderBy(key => key))
                {
                    VariantData variantData = indexedVariantData[dataPath];

                    if (variantData == null) continue;
                    // Groups never get a layer of their own here. They are read back through the
                    // cached input data in FetchLocalInputVariantData.
                    if (dataPath == "inputs/groups") continue;

                    Layer subLayer = LayerHelper.FindOrCreateLayerForDataPath(_rhinoDoc, _state.LayerSettings, zensavoLayer, dataPath, LayerHelper.GetLayerColorForDataPath(dataPath), false, _state.LayerSettings.GetVisibleForLayer(dataPath));

                    if (dataPath == "inputs/context")
                    {
                        // A direct cast, so a context value that is not a GeometryGroup throws,
                        // and the catch stops the rest of the rewrite, including the metadata
                        // restore.
                        var contextGeometry = (GeometryGroup)variantData.Value;
                        LayerHelper.WriteContextGeometriesToRhino(_rhinoDoc, _state.LayerSettings, contextGeometry, subLayer);
                    }
                    else if (dataPath == buildingMassDataPath)
                    {
                        WriteBuildingMassToRhino(variantData, subLayer);
                    }
                    else
                    {
                        List<object> layerGeometries = RhinoHelper.ConvertVariantDataToRhinoGeometries(variantData);
                        RhinoHelper.WriteRhinoGeometriesToLayer(_rhinoDoc, layerGeometries, subLayer, true);
                    }
                }

                // Sublayer metadata is restored only after every path has been written, so the
                // recreated layers get back their earlier settings.
                _state.LayerSettings.RestoreSublayerMetaData(originalZensavoLayer);
                LayerHelper.ClearUnusedLayers(_rhinoDoc, _state.LayerSettings, originalZensavoLayer);
            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
            }

            _state.IsWritingToRhino = false;
        }

        /// <summary>
        /// When the value is not a list of Zensavo geometry, the mass is written like any other path.
        /// Otherwise local masses go on the mass layer and web masses go on a locked child layer.
        /// </summary>
        private void WriteBuildingMassToRhino(VariantData variantData, Layer subLayer)
        {
            var masses = variantData.Value as List<GeometryBase>;

            if (masses == null)
            {
                var layerGeometries = RhinoHelper.ConvertVariantDataToRhinoGeometries(variantData);
                RhinoHelper.WriteRhinoGeometriesToLayer(_rhinoDoc, layerGeometries, subLayer, true);
                return;
            }

            // Each mass is tested twice, so the two lists together hold every mass exactly once,
            // in the original order.
            var webMasses = masses.Where(IsWebMass).ToList();
            var localMasses = masses.Where(geometry => !IsWebMass(geometry)).ToList();

            var layerGeometriesToAdd = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(localMasses);
            RhinoHelper.WriteRhinoGeometriesToLayer(_rhinoDoc, layerGeometriesToAdd, subLayer, true);

            // With no web masses, the child layer is neither created nor cleared.
            if (webMasses.Count == 0) return;

            // Its visibility comes from the layer settings stored under the web mass full path.
            var webMassLayer = LayerHelper.FindOrCreateSubLayer(_rhinoDoc, _state.LayerSettings, subLayer, LayerHelper.webMassLayerName, true, _state.LayerSettings.GetVisibleForLayer(LayerHelper.webMassFullPath));
            if (webMassLayer == null) return;
            webMassLayer.IsLocked = true;
            webMassLayer.SetPersistentLocking(true);

            // Clears the layer before adding masses, so repeated writes do not duplicate them. The
            // third argument, ignoreModes, lets Rhino delete objects on a layer that was just
            // locked.
            foreach (var rhinoObject in _rhinoDoc.Objects.FindByLayer(webMassLayer))
            {
                _rhinoDoc.Objects.Delete(rhinoObject, true, true);
            }

            foreach (GeometryBase geometry in webMasses)
            {
                var rhinoGeometry = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(geometry) as Rhino.Geometry.GeometryBase;
                // A conversion that is not a Rhino GeometryBase is skipped without any message.
                if (rhinoGeometry == null) continue;

                var attributes = new ObjectAttributes { LayerIndex = webMassLayer.Index };
                // The cast is valid because IsWebMass only accepts meshes. The SourceId is stored
                // on the object under the web mass key.
                attributes.SetUserString(LayerHelper.webMassSourceIdKey, ((Mesh)geometry).SourceId);
                _rhinoDoc.Objects.Add(rhinoGeometry, attributes);
            }
        }

        /// <summary>
        /// A mesh with a non-null SourceId counts as a web mass, even when that id is an empty
        /// string. Non-mesh geometry and null never count.
        /// </summary>
        private static bool IsWebMass(GeometryBase geometry) => (geometry as Mesh)?.SourceId != null;

        /// <summary>
        /// Adds the web masses found under the building mass layer to the local mass list in place.
        /// The returned building mass therefore includes them. A null value or a value that is not
        /// a list is left alone.
        /// </summary>
        private void ReattachWebMasses(VariantData localBuildingMass, Layer buildingMassLayer)
        {
            if (localBuildingMass?.Value is not List<GeometryBase> localMasses) return;

            localMasses.AddRange(LayerHelper.GetWebMassesFromLayer(_rhinoDoc, buildingMassLayer));
        }

        private static Dictionary<string, VariantData> WithoutWebMasses(Dictionary<string, VariantData> indexedVariantData)
        {
            // The input dictionary is returned unchanged unless the building mass is a list that
            // holds at least one web mass.
            if (!indexedVariantData.TryGetValue(buildingMassDataPath, out VariantData buildingMass)) return indexedVariantData;
            if (buildingMass?.Value is not List<GeometryBase> masses) return indexedVariantData;
            if (!masses.Any(IsWebMass)) return indexedVariantData;

            // Shallow copy of the dictionary. Only the building mass entry is replaced, by a new
            // VariantData with the same Type and Version and the local masses only.
            var filtered = new Dictionary<string, VariantData>(indexedVariantData);
            filtered[buildingMassDataPath] = new VariantData
            {
                Type = buildingMass.Type,
                Version = buildingMass.Version,
                Value = masses.Where(geometry => !IsWebMass(geometry)).ToList()
            };
            return filtered;
        }

        /// <summary>
        /// Returns whether the sync may go on, together with the local paths that should still be
        /// uploaded. Remote changes are found by comparing the last cached input state, not the
        /// document's layers, with freshly fetched remote data. After a keep choice, no path is in
        /// both lists, so the order of the two merges does not decide which side wins. For example,
        /// local [a, b] and remote [b, c]: keeping the web app sends only a and takes b and c from
        /// remote, while keeping Rhino sends a and b and takes only c.
        /// </summary>
        private async Task<Tuple<bool, List<string>>> ResolveConflicts(List<string> localChangedInputDataPaths)
        {
            _setSyncStatus(SyncStatus.DownloadingInput);
            _setProgress(true, 0, "Receiving geometry");
            // _state.Variant is not null-checked here. Its only caller checks it first.
            List<VariantDataInfo> variantDataInfos = await SyncHelper.FetchManifestData(_state.Variant.Id, RhinoHelper.PluginConfig);
            var remoteInputVariantData = await FetchRemoteInputVariantData((int progress) => { _setProgress(true, progress, "Receiving geometry"); }, variantDataInfos);
            List<string> remoteChangedInputDataPaths = VariantData.CompareVariantData(_state.InputVariantData, remoteInputVariantData);

            // Filtered so that these paths use the same form as the paths translated from dirty
            // layers, and the intersection below can match them.
            remoteChangedInputDataPaths = LayerHelper.FilterInputOutputPath(remoteChangedInputDataPaths);
            LogHelper.Debug("Remote changes: " + string.Join(", ", remoteChangedInputDataPaths), "[Zensavo] ");

            List<string> collidingChangedInputDataPaths = localChangedInputDataPaths.Intersect(remoteChangedInputDataPaths).ToList();
            if (collidingChangedInputDataPaths.Count > 0)
            {
                var syncDialog = new SyncDialog();
                var collidingPaths = "";
                foreach (var path in collidingChangedInputDataPaths)
                {
                    collidingPaths = collidingPaths + path + " ";
                }
                LogHelper.Debug("Colliding changes in " + collidingPaths, "[Zensavo] ");
                // Blocks until the dialog closes, and only then is its Result read.
                syncDialog.ShowModal(RhinoEtoApp.MainWindow);

                if (syncDialog.Result == SyncDialog.SyncDialogButtons.WebApp)
                {
                    localChangedInputDataPaths = localChangedInputDataPaths.Except(collidingChangedInputDataPaths).ToList();
                }
                else if (syncDialog.Result == SyncDialog.SyncDialogButtons.Rhino)
                {
                    remoteChangedInputDataPaths = remoteChangedInputDataPaths.Except(collidingChangedInputDataPaths).ToList();
                }
                else
                {
                    // Any result other than the two keep choices stops the sync. Only Cancel also
                    // resets the status, progress and status control, and otherwise the progress
                    // bar stays visible.
                    if (syncDialog.Result == SyncDialog.SyncDialogButtons.Cancel)
                    {
                        _setSyncStatus(SyncStatus.NotSynced);
                        _setProgress(false, 0, "");
                        _updateStatusControl();
                        return Tuple.Create(false, localChangedInputDataPaths);
                    }

                    return Tuple.Create(false, localChangedInputDataPaths);
                }
            }

            // Reads only the local paths that are still to be uploaded. An empty list here reads
            // nothing, because a non-null filter matches no path.
            var freshLocalInputVariantData = FetchLocalInputVariantData(localChangedInputDataPaths);
            SetAndMergeInputVariantData(freshLocalInputVariantData);

            // Remote keys are in unfiltered form, so each one is filtered before it is compared
            // with the changed paths.
            var remoteChangedInputVariantData = remoteInputVariantData
                .Where(item => remoteChangedInputDataPaths.Contains(Pipeline.FilterInputOutputPath(item.Key)))
                .ToDictionary(item => item.Key, item => item.Value);
            SetAndMergeInputVariantData(remoteChangedInputVariantData);

            return Tuple.Create(true, localChangedInputDataPaths);
        }

        /// <summary>
        /// Turns the drawn lines on the story walls upload layer into wall guide segments for each
        /// story and uploads them. Each child layer is named building name, a hyphen, then story
        /// level. For example, "Tower-3" with building "Tower" of id "b1" targets story "b1-3".
        /// Only the first two hyphen parts are used, so "North-Tower-2" looks for a building called
        /// "North".
        /// </summary>
        private async Task UploadStoryWalls(List<string> actionIds)
        {
            Layer storyLayer = LayerHelper.FindLayerByFullPath(_rhinoDoc, LayerHelper.storyWallsUploadFullPath);
            if (storyLayer == null)
            {
                LogHelper.Debug("UploadStoryWalls: Story walls upload layer not found at '" + LayerHelper.storyWallsUploadFullPath + "'", "[Zensavo] ");
                return;
            }

            List<Layer> subLayers = storyLayer.GetChildren().ToList();

            if (_state.OutputVariantData == null)
            {
                Logging.CaptureWarning("UploadStoryWalls: OutputVariantData is null, cannot upload story walls");
                LogHelper.Debug("UploadStoryWalls: OutputVariantData is null", "[Zensavo] ");
                return;
            }

            if (!_state.OutputVariantData.ContainsKey("outputs/buildings"))
            {
                string warning = "UploadStoryWalls: missing 'outputs/buildings' in OutputVariantData";
                Logging.CaptureWarning(warning);
                LogHelper.Debug(warning, "[Zensavo] ");
                return;
            }

            List<string> removeStoryWalls = new List<string>();
            var buildings = _state.OutputVariantData["outputs/buildings"].Value as List<Building>;
            if (buildings == null)
            {
                string warning = "UploadStoryWalls: 'outputs/buildings' value is null or not a List<Building>";
                Logging.CaptureWarning(warning);
                LogHelper.Debug(warning, "[Zensavo] ");
                return;
            }

            var buildingNameToId = new Dictionary<string, string>();
            foreach (var building in buildings)
            {
                // With duplicate building names, the first building in the list keeps the name.
                if (!buildingNameToId.ContainsKey(building.Name)) buildingNameToId.Add(building.Name, building.Id);
            }

            List<string> availableStoriesIds = null;
            // Without stories output, availableStoriesIds stays null and no layer is filtered out
            // by story id.
            if (_state.OutputVariantData.ContainsKey("outputs/stories"))
            {
                var storiesData = _state.OutputVariantData["outputs/stories"].Value as List<Story>;
                availableStoriesIds = new List<string>();
                storiesData.ForEach(story => availableStoriesIds.Add(story.Id));
            }
            else Logging.CaptureWarning("outputs/stories not found when uploading storywalls");

            List<WallGuideSegmentPayload> payloads = new List<WallGuideSegmentPayload>();
            List<Layer> uploadedLayers = new List<Layer>();
            int wallGuideSegmentsAmount = 0;

            foreach (Layer subLayer in subLayers)
            {
                List<WallGuideSegment> wallGuideSegments = new List<WallGuideSegment>();
                string[] buildingNameAndLevel = subLayer.Name.Split('-');

                if (buildingNameAndLevel.Length < 2) continue;
                if (!buildingNameToId.ContainsKey(buildingNameAndLevel[0])) continue;

                var buildingId = buildingNameToId[buildingNameAndLevel[0]];

                var storyLevel = buildingNameAndLevel[1];
                var storyId = buildingId + "-" + storyLevel;
                if (availableStoriesIds != null && !availableStoriesIds.Contains(storyId))
                {
                    continue;
                }

                var rhinoObjects = _rhinoDoc.Objects.FindByLayer(subLayer);

                // With overwrite on, the story's existing walls are queued for removal, but only
                // when its layer has objects to replace them.
                if (_state.OverwriteWalls && rhinoObjects.Length > 0)
                {
                    removeStoryWalls.Add(storyId);
                }

                // A payload is added for every layer that has objects, even when none of them are
                // polylines and the segment list is empty.
                if (rhinoObjects.Length > 0)
                {
                    foreach (var rhinoObject in rhinoObjects)
                    {
                        List<GeometryBase> zensavoGeometry = GeometryHelper.ToZensavoGeometries(rhinoObject);
                        foreach (var line in zensavoGeometry)
                        {
                            if (line is Polyline polyline)
                            {
                                // A polyline with n points gives n − 1 segments. For example, 4
                                // points give 3. Each segment gets a simple profile of 200 mm
                                // converted to document units. Geometry that is not a polyline is
                                // ignored.
                                for (var i = 0; i < polyline.points.Length - 1; i++)
                                {
                                    var wallGuideSegment = new WallGuideSegment{ Geometry = new GeometryType("simple", UnitHelper.GetMmValueInRhinoUnits(200)), LineSegment = new LineSegment(polyline.points[i], polyline.points[i + 1]) };
                                    wallGuideSegments.Add(wallGuideSegment);
                                }
                            }
                        }
                    }

                    var wallPayload = new WallGuideSegmentPayload {WallGuideSegments = wallGuideSegments.ToArray(), StoryIds = new [] {storyId}};
                    wallGuideSegmentsAmount += wallGuideSegments.Count();
                    payloads.Add(wallPayload);
                    uploadedLayers.Add(subLayer);
                }
            }

            var progressMessage = "Uploading StoryWalls";
            // More than 50 segments switches to the longer message with the count in it.
            if (wallGuideSegmentsAmount > 50)
                progressMessage = "Uploading " + wallGuideSegmentsAmount + " story walls, this can take a while";

            _setProgress(true, 0, progressMessage);
            try
            {
                // The removal request is sent before any new segments, and then one request is
                // sent per story payload, each adding its action id.
                if (removeStoryWalls.Count > 0)
                {
                    var removeStoryWallsPayload = new RemoveStoryPlansPayload { StoryPlans = removeStoryWalls };
                    actionIds.Add(await SyncHelper.RemoveStoryPlans(_state.Variant.Id, removeStoryWallsPayload, RhinoHelper.PluginConfig));
                }

                if (payloads.Count > 0)
                {
                    AnalyticsHelper.Track("upload_story_walls", null);

                    foreach (var wallPayload in payloads)
                    {
                        actionIds.Add(await SyncHelper.UploadWallGuideSegments(_state.Variant.Id, wallPayload, RhinoHelper.PluginConfig));
                    }

                    // The drawn walls are cleared only after every payload has uploaded, and only on
                    // the layers that were sent. An exception leaves them in place so they can be
                    // sent again.
                    foreach (var uploadedLayer in uploadedLayers) LayerHelper.DeleteAllObjectsOnLayer(_rhinoDoc, uploadedLayer);
                }
                else
                {
                    // Shown when no layer had objects, even if removals were already sent above.
                    UIThreadHelper.ShowInfo("No geometry found for the Story Walls", "Story Walls");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Debug("UploadStoryWalls: " + ex.Message, "[Zensavo] ");
                Logging.CaptureException(ex);
                throw;
            }
            finally
            {
                _setProgress(false, 0, "");
            }
        }

        /// <summary>
        /// Turns curves drawn on the windows upload layer into standard windows and replaces the
        /// windows of the matching plan templates. Layers map to stories as in UploadStoryWalls,
        /// but unlike there, stories are required, since each story's plan template groups the
        /// windows. All stories that share a template send their windows together in one list, and
        /// one request updates all modified templates.
        /// </summary>
        private async Task UploadWindows(List<string> actionIds)
        {
            Layer windowsLayer = LayerHelper.FindLayerByFullPath(_rhinoDoc, LayerHelper.windowsUploadFullPath);
            if (windowsLayer == null)
            {
                LogHelper.Debug("UploadWindows: Windows upload layer not found at '" + LayerHelper.windowsUploadFullPath + "'", "[Zensavo] ");
                return;
            }

            Layer[] childLayers = windowsLayer.GetChildren();
            if (childLayers == null) return;
            List<Layer> subLayers = childLayers.ToList();
            if (subLayers.Count == 0) return;

            if (_state.OutputVariantData == null)
            {
                LogHelper.Debug("UploadWindows: OutputVariantData is null", "[Zensavo] ");
                return;
            }

            if (!_state.OutputVariantData.ContainsKey("outputs/buildings"))
            {
                LogHelper.Debug("UploadWindows: missing 'outputs/buildings'", "[Zensavo] ");
                return;
            }

            if (!_state.OutputVariantData.ContainsKey("outputs/stories"))
            {
                LogHelper.Debug("UploadWindows: missing 'outputs/stories'", "[Zensavo] ");
                return;
            }

            var buildings = _state.OutputVariantData["outputs/buildings"].Value as List<Building>;
            if (buildings == null) return;

            var buildingNameToId = new Dictionary<string, string>();
            foreach (var building in buildings)
            {
                if (!buildingNameToId.ContainsKey(building.Name)) buildingNameToId.Add(building.Name, building.Id);
            }

            var stories = _state.OutputVariantData["outputs/stories"].Value as List<Story>;
            if (stories == null) return;

            var storyToPlanTemplate = new Dictionary<string, string>();
            foreach (var story in stories)
            {
                // Stories without a plan template are left out. With duplicate story ids, the
                // first one keeps its template.
                if (story.PlanTemplateId != null && !storyToPlanTemplate.ContainsKey(story.Id))
                    storyToPlanTemplate.Add(story.Id, story.PlanTemplateId);
            }

            var windowsByPlanTemplate = new Dictionary<string, List<EvnoLio.Window>>();
            var storyIdsByPlanTemplate = new Dictionary<string, HashSet<string>>();
            var layersByPlanTemplate = new Dictionary<string, List<Layer>>();

            // The standard definition width, in millimetres, is used when it exists, and 900
            // otherwise. It is converted to document units to compute scales.
            double defaultWidth = WindowHelper.WindowDefinitions.ContainsKey("standard") ? WindowHelper.WindowDefinitions["standard"].Width : 900.0;
            double defaultWidthInRhinoUnits = UnitHelper.GetMmValueInRhinoUnits(defaultWidth);

            foreach (Layer subLayer in subLayers)
            {
                string[] buildingNameAndLevel = subLayer.Name.Split('-');
                if (buildingNameAndLevel.Length < 2) continue;
                if (!buildingNameToId.ContainsKey(buildingNameAndLevel[0])) continue;

                var buildingId = buildingNameToId[buildingNameAndLevel[0]];
                var storyLevel = buildingNameAndLevel[1];
                var storyId = buildingId + "-" + storyLevel;

                if (!storyToPlanTemplate.ContainsKey(storyId))
                {
                    LogHelper.Debug("UploadWindows: Story '" + storyId + "' has no plan template assigned", "[Zensavo] ");
                    continue;
                }

                var planTemplateId = storyToPlanTemplate[storyId];

                // The story and the layer are recorded for the template even when the layer yields
                // no windows. Its objects are cleared later only if the template ends up modified.
                if (!storyIdsByPlanTemplate.ContainsKey(planTemplateId))
                    storyIdsByPlanTemplate[planTemplateId] = new HashSet<string>();
                storyIdsByPlanTemplate[planTemplateId].Add(storyId);
                if (!layersByPlanTemplate.ContainsKey(planTemplateId))
                    layersByPlanTemplate[planTemplateId] = new List<Layer>();
                layersByPlanTemplate[planTemplateId].Add(subLayer);

                var rhinoObjects = _rhinoDoc.Objects.FindByLayer(subLayer);

                foreach (var rhinoObject in rhinoObjects)
                {
                    var curve = rhinoObject.Geometry as Curve;
                    // Non-curve objects and curves with length under Rhino's zero tolerance
                    // produce no window.
                    if (curve == null) continue;

                    double length = curve.GetLength();
                    if (length < RhinoMath.ZeroTolerance) continue;

                    var midPoint = curve.PointAtNormalizedLength(0.5);
                    var tangent = curve.TangentAtStart;
                    // The window faces the cross product of the start tangent and the Z axis. For
                    // a tangent along +X this gives (1,0,0) × (0,0,1) = (0,−1,0), so the window
                    // faces −Y.
                    var normal = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
                    normal.Unitize();

                    // Scale compares the curve with the default width. For example, a 1800 mm
                    // curve in a millimetre document against 900 gives 2.
                    double scale = length / defaultWidthInRhinoUnits;

                    var window = new EvnoLio.Window
                    {
                        DefinitionId = "standard",
                        Location = new[] { midPoint.X, midPoint.Y, midPoint.Z },
                        Direction = new[] { normal.X, normal.Y, normal.Z },
                        Scale = scale
                    };

                    if (!windowsByPlanTemplate.ContainsKey(planTemplateId))
                        windowsByPlanTemplate[planTemplateId] = new List<EvnoLio.Window>();
                    windowsByPlanTemplate[planTemplateId].Add(window);
                }
            }

            // With no windows at all, no request is sent and no layer is cleared.
            if (windowsByPlanTemplate.Count == 0)
            {
                UIThreadHelper.ShowInfo("No geometry found for Windows", "Windows");
                return;
            }

            _setProgress(true, 0, "Uploading Windows");
            try
            {
                // Templates are fetched fresh from the variant. A template id not found there is
                // skipped, and its layers keep their curves.
                var planTemplates = await SyncHelper.FetchPlanTemplatesFromVariant(_state.Variant.Id, RhinoHelper.PluginConfig);
                var planTemplateById = planTemplates.ToDictionary(p => p.Id, p => p);

                var modifiedTemplates = new List<PlanTemplate>();
                foreach (var kvp in windowsByPlanTemplate)
                {
                    if (!planTemplateById.TryGetValue(kvp.Key, out var planTemplate))
                    {
                        LogHelper.Debug("UploadWindows: PlanTemplate '" + kvp.Key + "' not found in variant data", "[Zensavo] ");
                        continue;
                    }

                    var transformedWindows = TransformWindowsToLocalCoords(kvp.Value, stories, storyIdsByPlanTemplate.ContainsKey(kvp.Key) ? storyIdsByPlanTemplate[kvp.Key] : new HashSet<string>());
                    // All existing windows of the template are replaced by the drawn ones,
                    // converted into the local coordinates of one of its stories.
                    planTemplate.Windows.Clear();
                    planTemplate.Windows.AddRange(transformedWindows);
                    modifiedTemplates.Add(planTemplate);
                }

                if (modifiedTemplates.Count > 0)
                {
                    AnalyticsHelper.Track("upload_windows", null);
                    actionIds.Add(await SyncHelper.UpdatePlanTemplates(_state.Variant.Id, modifiedTemplates, RhinoHelper.PluginConfig));
                    // Only the layers whose windows were sent are cleared.
                    foreach (var template in modifiedTemplates)
                        foreach (var layer in layersByPlanTemplate[template.Id]) LayerHelper.DeleteAllObjectsOnLayer(_rhinoDoc, layer);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Debug("UploadWindows: " + ex.Message, "[Zensavo] ");
                Logging.CaptureException(ex);
                throw;
            }
            finally
            {
                _setProgress(false, 0, "");
            }
        }

        /// <summary>
        /// Uses the first story, in list order, that belongs to the given ids and has a global
        /// transform. Other stories' transforms are ignored, and null is passed on when none has
        /// one.
        /// </summary>
        private List<EvnoLio.Window> TransformWindowsToLocalCoords(List<EvnoLio.Window> worldWindows, List<EvnoLio.Story> stories, HashSet<string> storyIds)
        {
            var storyWithTransform = stories != null
                ? stories.FirstOrDefault(s => storyIds.Contains(s.Id) && s.GlobalTransform != null)
                : null;

            return GeometryHelper.TransformWindowsToLocalCoords(worldWindows, storyWithTransform);
        }

        /// <summary>
        /// Sends one analytics event for each direct child group of the context group whose name
        /// matches the centerline or grid lines name. Two matching groups send two events, and
        /// nested groups are not searched.
        /// </summary>
        private void TrackHiddenGeometry(Dictionary<string, VariantData> variantData)
        {
            if (variantData.ContainsKey("inputs/context"))
            {
                var geometryGroup = variantData["inputs/context"].Value as GeometryGroup;
                if (geometryGroup != null)
                {
                    foreach (var i in geometryGroup.items)
                    {
                        if (i is GeometryGroup g)
                        {
                            if (g.Name == LayerHelper.centerlineGeometryGroupName) AnalyticsHelper.Track("centerline", null);
                            if (g.Name == LayerHelper.gridLinesGeometryGroupName) AnalyticsHelper.Track("grid_lines", null);
                        }
                    }
                }
            }
        }
    }
}
