/*
 * Eto panel hosted in Rhino that links the active document to a Zensavo project variant, records
 * which Zensavo layers the user edits, and drives sign-in, loading, syncing and reloading of
 * variant data, plus a separate editor for objects on the Object tab. Static RhinoDoc events feed
 * the dirty-layer handlers, which write into the shared ZensavoPanelState unless IsWritingToRhino
 * is set while the plugin itself writes geometry. Startup builds the UI, refreshes the sign-in
 * state and then creates the sync, IO and project services around that same state object, giving
 * them callbacks back into the panel for status, progress and errors. Remote work such as
 * refreshes, uploads and downloads is passed through a TaskQueue. WebSocket callbacks and
 * System.Timers timers bring processing results, timeouts and SSO login polling back to the UI
 * thread. The Object tab keeps its own dirty set and sync status, apart from the variant ones.
 */
using Eto.Forms;
using Eto.Drawing;
using EvnoLio;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Zensavo.Services;
using Environment = System.Environment;

namespace Zensavo
{
    /// <summary>
    /// PanelId reads this Guid through typeof(ZensavoPanel).GUID, so changing the attribute changes
    /// the panel's id.
    /// </summary>
    [Guid("6B6D5505-5EC1-48D6-8094-44DACFC0863D")]
    public class ZensavoPanel : Panel
    {
        /// <summary>
        /// The three services are created in Startup only after InitializeComponent and Refresh
        /// have run, so they are null until then; OnSyncButtonClick, OnVariantChanged,
        /// OnProjectChanged, RefreshProjects and RefreshOrganizations test for null and do nothing
        /// in that window.
        /// </summary>
        private ZensavoSyncService _syncService;
        private ZensavoVariantDataIOService _ioService;
        private ZensavoProjectService _projectService;

        public static Guid PanelId { get { return typeof(ZensavoPanel).GUID; } }
        
        // Zensavo instances
        public RhinoDoc activeRhinoDoc;
        /// <summary>
        /// Last project list fetched by RefreshProjects. It stays null until a refresh runs with
        /// the services in place, and Startup skips restoring the linked variant while it is null.
        /// </summary>
        private List<Project> projects;
        /// <summary>
        /// Single state object shared with all three services and published through
        /// ZensavoPanelState.Current; the dirty layers, loaded project and variant, sync status and
        /// the IsWritingToRhino flag live here, not in panel fields.
        /// </summary>
        private readonly ZensavoPanelState _state = new ZensavoPanelState();

        // Timer
        private static readonly double processingTimeout = 600000; // 10 minutes
        /// <summary>
        /// Starts when the field is initialized during construction and is stopped at the end of
        /// Startup's try block, so the logged time covers construction plus the asynchronous
        /// startup work.
        /// </summary>
        private Stopwatch swStartup = Stopwatch.StartNew();

        // Status bar
        private bool progressVisible = false;
        /// <summary>
        /// Holds a value from 0 to 100 for progressBar, or -1 for an indeterminate bar; SetProgress
        /// writes it together with progressVisible and UpdateStatusControl applies both to the
        /// controls.
        /// </summary>
        private int progress = 0;
        /// <summary>
        /// Exists only while the processing status is Processing: SetProcessingStatus creates it
        /// and any other status stops and disposes it, setting the field back to null.
        /// </summary>
        private Timer processingStatusTimer;
        /// <summary>
        /// One-shot timer restarted each time SetSyncStatus receives Processing and stopped by
        /// OnVariantProcessing for the loaded variant; if neither happens within processingTimeout
        /// it raises OnNoProcessStartSignalReceived.
        /// </summary>
        private readonly Timer waitingForProcessingStartTimer;

        // Init UI
        private TabControl tabControl;
        private CheckBox environment_checkbox;
        private CheckBox debug_checkbox;
        private CheckBox autoSync_checkbox;
        private CheckBox workWithStoryWalls_checkbox;
        private CheckBox overwriteWalls_checkbox;
        private CheckBox workWithWindows_checkbox;
        private CheckBox superUser_checkbox;
        private Label superUserLabel;
        private Label projectAccessLabel;
        private TextBox projectAccessTextBox;
        private ZensavoEtoButton loadProject;
        private ZensavoEtoButton copyGeometryToZensavoJson;
        private ComboBox projectComboBox;
        private ComboBox variantComboBox;
        public ComboBox organizationComboBox;
        private ProgressBar progressBar;
        private ProgressBar loginProgressBar;
        private ZensavoEtoButton cancelLogin;
        private Label progressBarLabelDummy;
        private Label progressLabel;
        private Label variantComboBoxLabel;
        private Button signin_button;
        private Button signout_button;
        private DynamicLayout signinLayout;
        private DynamicLayout signoutLayout;
        private Label emailLabel;
        private Label organizationLabel;
        private Button syncButton;
        private ZensavoEtoButton zensavoButtonUpdate;
        private Label zensavoVersionLatest;
        private TabPage aboutPage;
        private TabPage projectPage;
        private TabPage advancedPage;

        // Object Tab
        private ComboBox objectScopeComboBox;
        private ComboBox objectComboBox;
        private Button objectSyncButton;
        private Button unloadObjectButton;
        private Button reloadObjects;
        private TabPage furniturePage;
        private Label objectProgressLabel;
        private Label objectScopeLabel;
        /// <summary>
        /// Style key registered in InitializeComponent and applied to most labels; in light mode
        /// the style gives a label a white background, in dark mode it changes nothing.
        /// </summary>
        private const string zensavoLabel = "zensavoLabel";
        /// <summary>
        /// Poll timer of one second and login limit of 180000 ms, three minutes; both are one-shot,
        /// and PollLogin restarts the poll timer after each empty result as long as the limit timer
        /// is still enabled.
        /// </summary>
        private static Timer _pollTimer = new Timer(1000) { AutoReset = false };
        private static Timer _timeoutTimer = new Timer(180000) { AutoReset = false };
        /// <summary>
        /// Upper limit, in UTF-8 bytes of the serialized JSON, that CheckObjectSize applies to an
        /// object before it is uploaded.
        /// </summary>
        private static readonly int maxObjectSize = 100000;
        private List<FurnitureObject> planObjects;
        /// <summary>
        /// objectSyncStatus and currentPlanObject describe the object loaded on the Object tab and
        /// are independent of _state.SyncStatus and _state.Variant.
        /// </summary>
        private SyncStatus objectSyncStatus;
        private FurnitureObject currentPlanObject;
        /// <summary>
        /// True while UpdateObjectScopeComboBox clears and refills its items, so the selection
        /// events raised by that rebuild do not each start RefreshObjects.
        /// </summary>
        private bool _isUpdatingObjectScope;
        /// <summary>
        /// Refreshes, uploads and downloads are passed to taskQueue.Enqueue and awaited; the queued
        /// delegate's result comes back to the caller, as with the action ids returned by
        /// SyncInputVariantData.
        /// </summary>
        private readonly TaskQueue taskQueue = new TaskQueue();
        private readonly WebSocketHelper webSocketHelper = new WebSocketHelper();
        /// <summary>
        /// Set by Startup when the document's stored project or variant can't be found; while set,
        /// the sync button and status label ask for a new variant and OnSyncButtonClick relinks to
        /// the selection before syncing.
        /// </summary>
        private bool linkedVariantMissing = false;
        /// <summary>
        /// Set last in InitializeComponent; methods that update controls return early until it is
        /// set, so they can be called before the UI exists.
        /// </summary>
        private volatile bool _isUIInitialized = false;

        // Object tab - separate dirty layer tracking (NOT shared with ZensavoSyncService)
        private readonly HashSet<string> objectDirtyLayers = new HashSet<string>();
        /// <summary>
        /// Records a changed Zensavo layer path in _state.DirtyLayers and raises the story-wall and
        /// window flags passed to the upload. A layer whose full path is exactly
        /// LayerHelper.zensavoLayerName fails the prefix test because of the appended separator, so
        /// only its sublayers are recorded. The redirected centerline and grid-line layers add the
        /// custom geometry path as well as their own, so that data path is also uploaded.
        /// </summary>
        private void MarkLayerDirty(Layer layer)
        {
            // Only layers under the Zensavo root count toward the upload; the variant_stats layer is
            // skipped so writing statistics never makes the variant look changed.
            if (layer == null || !(layer.FullPath != null && layer.FullPath.StartsWith(LayerHelper.zensavoLayerName + "::"))
                || layer.FullPath == "Zensavo::variant_stats")
                return;

            // Redirect GridLines/Centerline sublayers to upload layers
            if (layer.FullPath == LayerHelper.centerlineRedirectedPath || layer.FullPath == LayerHelper.gridLinesRedirectedPath)
            {
                _state.DirtyLayers.Add(LayerHelper.customGeometryFullPath);
            }

            // Track story wall changes
            if (layer.FullPath.StartsWith(LayerHelper.storyWallsUploadFullPath))
            {
                _state.DirtyStoryWalls = true;
            }

            // Track window changes
            if (layer.FullPath.StartsWith(LayerHelper.windowsUploadFullPath))
            {
                _state.DirtyWindows = true;
            }

            _state.DirtyLayers.Add(layer.FullPath);
        }
        /// <summary>
        /// Shared handler for adding, deleting and undeleting any Rhino object. Changes made while
        /// IsWritingToRhino is set come from the plugin's own writes and are ignored, so loading
        /// data does not mark layers dirty. Every exception is swallowed, so a failing layer lookup
        /// leaves the change unrecorded.
        /// </summary>
        public void OnRhinoObjectChanged(object sender, RhinoObjectEventArgs e)
        {
            if (_state.IsWritingToRhino) return;
            try
            {
                Layer layer = activeRhinoDoc.Layers.FindIndex(e.TheObject.Attributes.LayerIndex);
                // The redirected centerline and grid-line layers are marked even with no variant
                // loaded and even during an active sync, and no later check in this handler
                // applies to them.
                if (layer.FullPath == LayerHelper.centerlineRedirectedPath || layer.FullPath == LayerHelper.gridLinesRedirectedPath)
                {
                    MarkLayerDirty(layer);
                    SetSyncStatus(SyncStatus.NotSynced);
                    return;
                }
                // Story wall and window upload layers are marked even during an active sync; there
                // is no return here, so a furniture or Zensavo layer check can still follow.
                if (layer.FullPath.StartsWith(LayerHelper.storyWallsUploadFullPath) || layer.FullPath.StartsWith(LayerHelper.windowsUploadFullPath))
                {
                    MarkLayerDirty(layer);
                    SetSyncStatus(SyncStatus.NotSynced);
                }
                // Object-tab layers go to the separate object tracking and never reach
                // _state.DirtyLayers.
                if (LayerHelper.IsFurnitureObjectLayer(layer))
                {
                    OnFurnitureObjectChanged(sender, e);
                    return;
                }
                if (_state.Project == null || _state.Variant == null) return;
                var zensavoLayer = LayerHelper.FindZensavoLayer(activeRhinoDoc);
                // When the Zensavo root layer exists, objects outside it are ignored; when it is
                // missing, every layer passes this check.
                if (zensavoLayer != null && !layer.IsChildOf(zensavoLayer)) return;
                // While an upload, download or processing run is active the edit is not recorded.
                // The status only becomes NotSynced when the dirty set is non-empty afterwards, so
                // an edit on an ignored layer such as variant_stats with nothing else pending
                // leaves the status as it was.
                if (!IsSyncStatusActive())
                {
                    MarkLayerDirty(layer);
                    if (_state.DirtyLayers.Count > 0)
                        SetSyncStatus(SyncStatus.NotSynced);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Handles attribute edits, of which only moves between layers matter to the variant:
        /// object-tab layers are checked for both sides first, then an edit that keeps the layer
        /// index returns. Example: moving an object from a layer outside the Zensavo tree into a
        /// Zensavo sublayer marks only the new layer; moving it between two Zensavo sublayers marks
        /// both.
        /// </summary>
        public void OnRhinoObjectAttributesChanged(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            if (_state.IsWritingToRhino) return;
            try
            {
                Layer oldLayer = activeRhinoDoc.Layers.FindIndex(e.OldAttributes.LayerIndex);
                Layer newLayer = activeRhinoDoc.Layers.FindIndex(e.NewAttributes.LayerIndex);
                if (LayerHelper.IsFurnitureObjectLayer(oldLayer) || LayerHelper.IsFurnitureObjectLayer(newLayer))
                {
                    FurnitureObjectLayerAttributesChanged(oldLayer, newLayer);
                }
                if (_state.Project == null || _state.Variant == null) return;
                if (e.OldAttributes.LayerIndex == e.NewAttributes.LayerIndex) return;
                var zensavoLayer = LayerHelper.FindZensavoLayer(activeRhinoDoc);
                // A move is relevant when either the source or the target layer is under the Zensavo
                // root; both sides are marked so data is removed from one path and added to the
                // other.
                if (zensavoLayer != null && !oldLayer.IsChildOf(zensavoLayer) && !newLayer.IsChildOf(zensavoLayer)) return;
                Layer dirtyOldLayer = null;
                Layer dirtyNewLayer = null;
                if (oldLayer.IsChildOf(zensavoLayer)) dirtyOldLayer = oldLayer;
                if (newLayer.IsChildOf(zensavoLayer)) dirtyNewLayer = newLayer;
                // Marking happens only when no sync is active, and then the status becomes
                // NotSynced once at least one side of the move was inside the Zensavo tree.
                if (!IsSyncStatusActive())
                {
                    if (dirtyOldLayer != null) MarkLayerDirty(dirtyOldLayer);
                    if (dirtyNewLayer != null) MarkLayerDirty(dirtyNewLayer);
                    SetSyncStatus(SyncStatus.NotSynced);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Handles layer table events while a variant is loaded, the Zensavo root exists and no
        /// sync is active. After the filters below drop events whose old and new states have
        /// different ids, expand or collapse toggles and changes touching neither colour, full path
        /// nor visibility, visibility changes only update the overlay; what remains, such as a
        /// colour change or a rename inside the Zensavo tree, marks the layer dirty.
        /// </summary>
        private void OnRhinoLayerChanged(object sender, Rhino.DocObjects.Tables.LayerTableEventArgs e)
        {
            if (_state.IsWritingToRhino) return;
            try
            {
                Layer newLayer = e.NewState;
                Layer oldLayer = e.OldState;
                if (_state.Project != null && _state.Variant != null && !IsSyncStatusActive())
                {
                    var zensavoLayer = LayerHelper.FindZensavoLayer(activeRhinoDoc);
                    if (zensavoLayer == null) return;
                    // Example: an unlocked layer at LayerHelper.interiorBlockFullPath fails both
                    // parts of this test and its changes are ignored; the same layer when locked
                    // is handled like any other layer.
                    if (newLayer.IsLocked || newLayer.FullPath != LayerHelper.interiorBlockFullPath)
                    {
                        // Deleted layers still pass even though they may no longer be children of
                        // the Zensavo root.
                        if (!newLayer.IsChildOf(zensavoLayer) && !newLayer.IsDeleted) return;
                        if (oldLayer != null && oldLayer.Id != newLayer.Id) return;
                        if (oldLayer != null && oldLayer.IsExpanded != newLayer.IsExpanded) return;
                        // A change that keeps the colour, the full path and the visibility, such
                        // as a lock toggle, is not uploaded.
                        if (oldLayer != null && oldLayer.Color == newLayer.Color && oldLayer.FullPath != null && oldLayer.FullPath.Equals(newLayer.FullPath) && oldLayer.IsVisible == newLayer.IsVisible) return;
                        if (e.EventType == Rhino.DocObjects.Tables.LayerTableEventType.Modified && newLayer != null && oldLayer != null)
                        {
                            // A visibility change only updates the overlay and is never marked
                            // dirty; the overlay is shown only while the Zensavo root, the changed
                            // layer and the data layer are all visible.
                            if (newLayer.IsVisible != oldLayer.IsVisible || newLayer.GetPersistentVisibility() != oldLayer.GetPersistentVisibility())
                            {
                                if (newLayer.FullPath == LayerHelper.dataFullPath || newLayer.FullPath == LayerHelper.buildingMassFullPath)
                                {
                                    var dataLayer = LayerHelper.FindLayerByFullPath(e.Document, LayerHelper.dataFullPath);
                                    if (dataLayer != null)
                                        _state.ViewportOverlay.Enabled = zensavoLayer.IsVisible && newLayer.IsVisible && dataLayer.IsVisible;
                                }
                                return;
                            }
                        }
                        if (!IsSyncStatusActive())
                        {
                            MarkLayerDirty(newLayer);
                            SetSyncStatus(SyncStatus.NotSynced);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// RhinoDoc events are static, so these subscriptions are not tied to activeRhinoDoc and
        /// keep the panel referenced until StopListeningForRhinoObjectChanges removes the same
        /// handlers; DocumentPropertiesChanged keeps UnitHandler in step with the model units.
        /// </summary>
        public void StartListeningForRhinoObjectChanges()
        {
            RhinoDoc.AddRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.DeleteRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.UndeleteRhinoObject += OnRhinoObjectChanged;
            RhinoDoc.ModifyObjectAttributes += OnRhinoObjectAttributesChanged;
            RhinoDoc.LayerTableEvent += OnRhinoLayerChanged;
            RhinoDoc.DocumentPropertiesChanged += CheckDocumentModelUnitSystem;
        }
        /// <summary>
        /// Removes exactly the handlers added by StartListeningForRhinoObjectChanges; Dispose calls
        /// it.
        /// </summary>
        public void StopListeningForRhinoObjectChanges()
        {
            RhinoDoc.AddRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.DeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.UndeleteRhinoObject -= OnRhinoObjectChanged;
            RhinoDoc.ModifyObjectAttributes -= OnRhinoObjectAttributesChanged;
            RhinoDoc.LayerTableEvent -= OnRhinoLayerChanged;
            RhinoDoc.DocumentPropertiesChanged -= CheckDocumentModelUnitSystem;
        }
        /// <summary>
        /// The constructor only wires timers and document events and does not build any controls.
        /// Startup is posted through InvokeAsync, so it runs on the UI thread after the constructor
        /// returns and builds the controls, the services and the linked-variant state.
        /// </summary>
        public ZensavoPanel()
        {
            ZensavoPanelState.Current = _state; // since ZensavoPanel is singleton
            waitingForProcessingStartTimer = new Timer(processingTimeout) { AutoReset = false };
            waitingForProcessingStartTimer.Elapsed += OnNoProcessStartSignalReceived;
            // The login timers are static; each panel adds its handlers here and removes them in
            // Dispose.
            _pollTimer.Elapsed += PollLogin;
            _timeoutTimer.Elapsed += TimeOutPoll;
            StartListeningForRhinoObjectChanges();
            Application.Instance.InvokeAsync(Startup);
        }
        /// <summary>
        /// Processing starts a repeating timer of processingTimeout only if none is running, so
        /// repeated Processing calls do not extend the deadline. Any other status stops and
        /// disposes it. When it fires, its handler calls this method with Failed, which disposes
        /// the timer before the error is shown, so the timeout is reported once per processing run.
        /// </summary>
        private void SetProcessingStatus(ProcessingStatus processingStatus)
        {
            LogHelper.Debug($"Processing: {processingStatus}", "[Zensavo] ");
            if (processingStatus == ProcessingStatus.Processing)
            {
                if (processingStatusTimer == null)
                {
                    processingStatusTimer = new Timer(processingTimeout);
                    processingStatusTimer.Elapsed += (source, e) =>
                    {
                        SetProcessingStatus(ProcessingStatus.Failed);
                        var message = "Computing took too long.\n\nTry undoing your last changes. Try reducing geometry size.";
                        EvnoLio.Logging.CaptureError("ProcessingCompleteTimeOut " + message + " variant " + _state.Variant?.Name + "," + _state.Variant?.Id + "");
                        ShowError("Compute timeout", message);
                    };
                    processingStatusTimer.AutoReset = true;
                    processingStatusTimer.Enabled = true;
                }
            }
            else if (processingStatusTimer != null)
            {
                processingStatusTimer.Stop();
                processingStatusTimer.Dispose();
                processingStatusTimer = null;
            }        
        }
        /// <summary>
        /// Maps the six supported Rhino unit systems to UnitHandler.Units; any other unit system
        /// leaves the previous UnitHandler value in place. Refresh calls it directly with null
        /// arguments, which are never read. The variant data cache and door definitions are cleared
        /// on every call, even when the units did not change.
        /// </summary>
        private void CheckDocumentModelUnitSystem(object sender, DocumentEventArgs e)
        {
            if (activeRhinoDoc == null) return;
            if (activeRhinoDoc.ModelUnitSystem == UnitSystem.Centimeters) UnitHandler.Units = UnitHandler.UnitType.cm;
            else if (activeRhinoDoc.ModelUnitSystem == UnitSystem.Millimeters) UnitHandler.Units = UnitHandler.UnitType.mm;
            else if (activeRhinoDoc.ModelUnitSystem == UnitSystem.Meters) UnitHandler.Units = UnitHandler.UnitType.m;
            else if (activeRhinoDoc.ModelUnitSystem == UnitSystem.Inches) UnitHandler.Units = UnitHandler.UnitType.inches;
            else if (activeRhinoDoc.ModelUnitSystem == UnitSystem.Feet) UnitHandler.Units = UnitHandler.UnitType.feet;
            else if (activeRhinoDoc.ModelUnitSystem == UnitSystem.Decimeters) UnitHandler.Units = UnitHandler.UnitType.dm;

            // Unit system might have changed, clear current
            VariantDataCache.ClearCache();
            DoorHelper.ClearDoorDefinitions();
        }


        /// <summary>
        /// Runs on a timer thread when waitingForProcessingStartTimer elapses, which means the sync
        /// status went to Processing but OnVariantProcessing never ran for the loaded variant
        /// within processingTimeout.
        /// </summary>
        private void OnNoProcessStartSignalReceived(object sender, ElapsedEventArgs e)
        {
            SetProcessingStatus(ProcessingStatus.Failed);
            var message = "Computing not started.\n\nNo process start event was received from the Zensavo backend, try syncing again or reload the variant";
            EvnoLio.Logging.CaptureError("NoProcessStartSignalReceived " + message + " " + _state.Variant?.Name + "," + _state.Variant?.Id + "");
            ShowError("Compute not started timeout", message);
        }
        /// <summary>
        /// Builds an https address from the AppBaseUrl plugin setting and opens it through the
        /// shell; if starting the process throws, a dialog built from the address is shown modally
        /// instead.
        /// </summary>
        protected void OnSignupButtonClick()
        {
            AnalyticsHelper.Track("signup_button");
            var signupUrl = "https://" + RhinoHelper.PluginConfig.GetSetting("AppBaseUrl");
            try
            {
                System.Diagnostics.Process.Start(new ProcessStartInfo(signupUrl) { UseShellExecute = true });
            }
            catch (System.Exception)
            {
                var dialog = new OpenUrlFailureDialog(signupUrl);
                dialog.ShowModal(Application.Instance.MainForm);
            }
        }
        /// <summary>
        /// Picks the sync button caption from three states: a missing linked variant, a selection
        /// equal to the variant already loaded in _state (Sync), or any other selection (Load
        /// Variant). OnSyncButtonClick uses the same Equals test to branch, so the caption matches
        /// what a click does.
        /// </summary>
        private void SyncButtonText()
        {
            if (!_isUIInitialized || syncButton == null || variantComboBox == null)
                return;
            if (linkedVariantMissing)
            {
                syncButton.Text = "Choose a variant to Sync to";
            }
            else if (_state.Variant != null && variantComboBox.SelectedValue != null && _state.Variant.Equals(((ListItem)variantComboBox.SelectedValue).Tag))
            {
                syncButton.Text = "Sync";
            }
            else
            {
                syncButton.Text = "Load Variant";
            }
        }
        /// <summary>
        /// Runs on every selection change of variantComboBox, including those made in code by
        /// UpdateVariantsComboBox, RefreshProjects and Startup. It passes the selection, possibly
        /// null, to the project service and refreshes the caption; it does not load anything
        /// itself.
        /// </summary>
        private void OnVariantChanged()
        {
            if (_projectService == null) return;
            if (!_isUIInitialized || projectComboBox == null || variantComboBox == null || syncButton == null)
                return;
            if (projectComboBox.SelectedValue != null && variantComboBox.SelectedValue != null)
                syncButton.Enabled = !IsSyncStatusActive();

            var selectedVariant = (variantComboBox.SelectedValue as ListItem)?.Tag as Variant;
            _projectService.HandleVariantChange(selectedVariant);
            SyncButtonText();
        }
        /// <summary>
        /// The four active statuses are the transfer and compute phases; the other statuses this
        /// file uses, NotSynced, Synced and Error, count as idle, and the document handlers only
        /// record edits while idle.
        /// </summary>
        private bool IsSyncStatusActive()
        {
            return _state.SyncStatus == SyncStatus.Processing
                    || _state.SyncStatus == SyncStatus.DownloadingInput
                    || _state.SyncStatus == SyncStatus.DownloadingOutput
                    || _state.SyncStatus == SyncStatus.UploadingInput;
        }
        /// <summary>
        /// Entering Processing restarts the start-signal timer from zero, so the backend gets a
        /// full processingTimeout to report that processing began; the status control is refreshed
        /// on every call.
        /// </summary>
        private void SetSyncStatus(SyncStatus syncStatus)
        {
            _state.SyncStatus = syncStatus;
            if (_state.SyncStatus == SyncStatus.Processing)
            {
                waitingForProcessingStartTimer.Stop();
                waitingForProcessingStartTimer.Start();
            }

            UpdateStatusControl();
        }
        /// <summary>
        /// Passed to the sync service as its enable callback; LoadVariant and
        /// OnReloadZensavoButtonClick call it with true in their finally blocks so the three combo
        /// boxes are usable again after any outcome.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            if (!_isUIInitialized || projectComboBox == null || variantComboBox == null || organizationComboBox == null)
                return;
            projectComboBox.Enabled = enabled;
            variantComboBox.Enabled = enabled;
            organizationComboBox.Enabled = enabled;

        }
        /// <summary>
        /// async void click handler, so every failure has to be caught here. After an optional
        /// BlockEdit confirmation and opening the WebSocket, it either uploads the edits of the
        /// already loaded variant or loads the newly selected one. A missing linked variant is
        /// resolved first by adopting the selection, which then makes the upload branch apply.
        /// </summary>
        private async void OnSyncButtonClick()
        {
            Stopwatch watch = Stopwatch.StartNew();
            if (variantComboBox == null || variantComboBox.SelectedValue == null)
            {
                return;
            }
            if (_syncService == null || _ioService == null) return;

            try
            {
                AnalyticsHelper.Track("sync_button");
                if (RhinoHelper.IsBlockEditOpen(activeRhinoDoc))
                {
                    var dr = UIThreadHelper.ShowDialog("It looks like you might have BlockEdit open this might cause some geometry to be duplicated after the sync\n Do you want to continue anyway?",
                        "BlockEdit Warning", MessageBoxButtons.YesNoCancel, MessageBoxType.Warning);
                    if (dr != DialogResult.Yes)
                        return;
                    EvnoLio.Logging.CaptureWarning("Sync with BlockEdit open");
                    AnalyticsHelper.Track("sync_with_blockedit_open");
                }
                await webSocketHelper.OpenWebSocket();
                if (linkedVariantMissing)
                {
                    // Recovering a missing linked variant relinks to the selected one, marks every
                    // Zensavo layer dirty and then syncs into it.
                    _state.Variant = ((ListItem)variantComboBox.SelectedValue).Tag as Variant;
                    _projectService.LinkFileToVariant(_state.Variant, organizationComboBox.SelectedKey);
                    _projectService.LinkFileToProject(_state.Project);
                    SetupOfflineSync();
                    linkedVariantMissing = false;
                }
                if (_state.Variant != null && _state.Variant.Equals(((ListItem)variantComboBox.SelectedValue).Tag))
                {
                    // The action ids come back from the queued upload; WaitForProcessing is async
                    // void and not awaited, so this handler finishes before the compute result is
                    // known.
                    var actionIds = await taskQueue.Enqueue(() => _syncService.SyncInputVariantData());
                    WaitForProcessing(_state.Variant.Id, actionIds);
                }
                else
                {
                    await LoadVariant();
                }
            }
            catch (Exception e)
            {
                SetSyncStatus(SyncStatus.Error);
                EvnoLio.Logging.CaptureException(e);
                ShowError("Sync failed", e.Message);
            }
            finally
            {
                SyncButtonText();
                watch.Stop();
                LogHelper.Debug("Sync/load in finished in " + watch.ElapsedMilliseconds + "ms", "[Zensavo] ");
                AnalyticsHelper.Track("sync_button_success");
            }
        }
        /// <summary>
        /// Requires output data from a loaded variant, then switches to the Project tab at index 0
        /// so the progress bar is visible while Import3d reports progress, and hides the bar at the
        /// end. The redraw after the try block runs on success and on failure but not after the
        /// early return.
        /// </summary>
        private async void OnImport3dClick()
        {
            AnalyticsHelper.Track("variant_import3d_button");
            try
            {
                if (_state.OutputVariantData == null)
                {
                    ShowError("No variant loaded", "No variant loaded");
                    return;
                }
                tabControl.SelectedIndex = 0;
                await Import3d.Import(
                    progress => { SetProgress(true, progress, "Receiving geometry"); },
                    activeRhinoDoc,
                    _state.Project,
                    _state.Variant);

                SetProgress(false);
            }
            catch (Exception e)
            {
                EvnoLio.Logging.CaptureException(e);
                ShowError("Import 3D failed", e.Message);
            }
            activeRhinoDoc.Views.Redraw();
        }
        /// <summary>
        /// Does nothing when no document, variant or project is set; otherwise it shows the Project
        /// tab and the progress bar while Import2d reports progress, and failures are logged and
        /// shown as an error.
        /// </summary>
        async void OnImport2dClick(object sender, EventArgs e)
        {
            AnalyticsHelper.Track("variant_import2d_button");
            try
            {
                if (activeRhinoDoc != null && _state.Variant != null && _state.Project != null)
                {
                    tabControl.SelectedIndex = 0;
                    await Import2d.Import(progress => { SetProgress(true, progress, "Receiving geometry"); },
                        activeRhinoDoc, _state.Project, _state.Variant);

                    SetProgress(false);
                }
            }
            catch (Exception ex)
            {
                EvnoLio.Logging.CaptureException(ex);
                ShowError("Import 2D failed", ex.Message);
            }
        }
        /// <summary>
        /// Full reload for a signed-in user: pending edits are offered for upload first and Cancel
        /// stops everything; then the variant data cache is cleared, organizations, projects and,
        /// when the Object tab is visible, objects are refreshed, and input and output data for the
        /// selected variant are downloaded again, ending in Synced. Local input data and dirty
        /// layers are cleared just before the download, so edits not uploaded in the first step are
        /// no longer tracked.
        /// </summary>
        private async void OnReloadZensavoButtonClick()
        {
            if (!AuthHelper.UserLoggedIn) return;
            AnalyticsHelper.Track("reload_zensavo_button");
            try
            {
                await webSocketHelper.OpenWebSocket();

                // Check if we have dirty layers, ask to sync
                if (_state.DirtyLayers.Count > 0)
                {
                    var dialogResult = AskIfSync();
                    if (dialogResult == DialogResult.Yes)
                    {
                        var actionIds = await _syncService.SyncInputVariantData();
                        WaitForProcessing(_state.Variant?.Id, actionIds);
                    }
                    else if (dialogResult == DialogResult.Cancel)
                        return;
                }

                VariantDataCache.ClearCache();
                _state.ViewportOverlay.DataAssigned = false;

                tabControl.SelectedIndex = 0;
                await taskQueue.Enqueue(async () =>
                {
                    await RefreshOrganizations();
                });
                await taskQueue.Enqueue(async () =>
                {
                    await RefreshProjects();
                });
                if (furniturePage.Visible)
                {
                    await taskQueue.Enqueue(async () =>
                    {
                        await RefreshObjects();
                    }); // also refresh objects
                }
                // Without a selected variant the reload stops after refreshing the lists; the
                // finally block still runs and the sync status is left unchanged.
                if (variantComboBox.SelectedValue == null)
                    return;

                _state.InputVariantData.Clear();
                _syncService.ClearDirtyLayers();

                List<VariantDataInfo> variantDataInfos = null;
                await taskQueue.Enqueue(async () =>
                {
                    // The manifest list returned by DownloadInputVariantData is handed to the
                    // output download, so both downloads use the same manifest.
                    variantDataInfos = await DownloadInputVariantData();
                    await _syncService.DownloadOutputVariantData(variantDataInfos, _ioService.WriteOutputVariantDataToRhino);
                });

                SetSyncStatus(SyncStatus.Synced);
            }
            catch (System.Exception e)
            {
                LogHelper.Debug($"ERROR {e}", "[Zensavo] ");
                SetSyncStatus(SyncStatus.Error);
                EvnoLio.Logging.CaptureException(e);
                ShowError("Reload variant failed", e.Message);
            }
            finally
            {
                SetControlsEnabled(true);
                SyncButtonText();
            }
        }
        /// <summary>
        /// Persists the setting; an indeterminate checkbox state is ignored. Turning auto-sync on
        /// also starts a full reload for a signed-in user, which can show the sync prompt if edits
        /// are pending, while turning it off only stores the value.
        /// </summary>
        private void OnAutoSyncChanged()
        {
            AnalyticsHelper.Track("autosync_checked");
            if (autoSync_checkbox.Checked.HasValue)
            {
                ConfigHelper.SetAutoSync(autoSync_checkbox.Checked.Value);
                if (autoSync_checkbox.Checked.Value)
                {
                    if (AuthHelper.UserLoggedIn)
                    {
                        tabControl.SelectedIndex = 0;
                        OnReloadZensavoButtonClick();
                    }
                }
            }
        }
        /// <summary>
        /// Runs synchronously on the UI thread through Invoke, so timers and callbacks can call it.
        /// The label follows a fixed priority: missing linked variant, no variant selected, an
        /// explicit message, then Synced or NotSynced; for any other status without a message the
        /// previous text stays. Example: ShowError passes its title, which is shown only when a
        /// variant is selected and the link is intact.
        /// </summary>
        private void UpdateStatusControl(string statusMessage = null)
        {
            Application.Instance.Invoke(() =>
            {
                if (!_isUIInitialized || syncButton == null || progressBar == null || progressLabel == null || progressBarLabelDummy == null || variantComboBox == null)
                    return;
                syncButton.Enabled = !IsSyncStatusActive();
                progressBar.Visible = progressVisible;
                progressBarLabelDummy.Visible = !progressBar.Visible;

                if (linkedVariantMissing)
                {
                    progressLabel.Text = "Linked variant not found, please select a new one to sync to";
                }
                else if (variantComboBox.SelectedKey == null)
                {
                    progressLabel.Text = "Select Project, Variant and click Load";
                }
                else if (statusMessage != null)
                {
                    progressLabel.Text = statusMessage;
                }
                else if (_state.SyncStatus == SyncStatus.Synced)
                {
                    progressLabel.Text = "All synced with Zensavo!";
                }
                else if (_state.SyncStatus == SyncStatus.NotSynced)
                {
                    progressLabel.Text = "There are changes to sync";
                }
                // A progress of -1 means unknown length and switches the bar to indeterminate; any
                // other value is written directly to the bar, whose range is 0 to 100.
                if (progress == -1)
                {
                    progressBar.Indeterminate = true;
                }
                else
                {
                    progressBar.Indeterminate = false;
                    progressBar.Value = progress;
                }
            });
        }
        /// <summary>
        /// With its defaults, SetProgress(false) hides the bar, resets the value to indeterminate
        /// and shows no explicit message.
        /// </summary>
        private void SetProgress(bool visible, int progress = -1, string message = null)
        {
            progressVisible = visible;
            this.progress = progress;
            UpdateStatusControl(message);
        }
        /// <summary>
        /// Posted from the constructor. A forced update builds the reduced UI and stops after
        /// starting the version check. Otherwise the document's stored organization, project and
        /// variant ids restore the selection after the services exist, or linkedVariantMissing is
        /// set when the project or variant cannot be found. Any exception is logged and shown as a
        /// startup error.
        /// </summary>
        public async Task Startup()
        {
            try
            {
                var shouldForceUpdate = await SyncHelper.CheckPluginVersion(RhinoHelper.PluginConfig);
                if (shouldForceUpdate)
                {
                    InitializeComponentForceUpdate();
                }
                else
                {
                    InitializeComponent();
                }
                // The version check is started but not awaited; it updates the About tab when it
                // completes, in the forced-update case as well.
                var getLatestVersion = CheckForNewPluginVersion(); // Async

                if (shouldForceUpdate)
                    return;

                SetSyncStatus(SyncStatus.NotSynced);
                // Refresh runs before the services exist, so the organization and project
                // refreshes it queues return at once; they are queued again below for a signed-in
                // user once the services are built.
                await Refresh();

                // Initialize services
                _syncService = new ZensavoSyncService(
                    activeRhinoDoc,
                    _state,
                    status => SetSyncStatus(status),
                    (visible, progress, msg) => SetProgress(visible, progress, msg),
                    enabled => SetControlsEnabled(enabled),
                    (title, msg) => ShowError(title, msg),
                    () => CheckDocumentValidUnits(),
                    () => UpdateStatusControl(),
                    () => RefreshProjects()
                );

                // All three services receive the same document and state object, and their
                // callbacks route status, progress, enabling, errors, unit checks, project
                // refreshes and overlay toggling back through this panel's own methods.
                _ioService = new ZensavoVariantDataIOService(
                    activeRhinoDoc,
                    _state,
                    () => ToggleViewportOverlayVisibility()
                );

                _projectService = new ZensavoProjectService(
                    activeRhinoDoc,
                    _state,
                    (title, msg) => ShowError(title, msg)
                );

                // Load persisted story wall and window handling settings
                _state.WorkWithStoryWalls = RhinoHelper.PluginConfig.GetWorkWithWalls();
                _state.OverwriteWalls = RhinoHelper.PluginConfig.GetOverwriteWalls();
                _state.WorkWithWindows = RhinoHelper.PluginConfig.GetWorkWithWindows();

                // Only a signed-in user gets the lists refreshed here; otherwise projects stays
                // null and the linked-variant restore below is skipped.
                if (AuthHelper.UserLoggedIn)
                {
                    await taskQueue.Enqueue(async () =>
                    {
                        await RefreshOrganizations();
                    });
                    await taskQueue.Enqueue(async () =>
                    {
                        await RefreshProjects();
                    });
                    await taskQueue.Enqueue(async () =>
                    {
                        await UpdateFurniturePageVisibility();
                    }); // also refresh objects
                }
                linkedVariantMissing = false;
                string linkedVariantId = RhinoHelper.GetRhinoDocVariantId(activeRhinoDoc);
                LogHelper.Debug($"Linked variant: {linkedVariantId ?? "not found"}", "[Zensavo] ");
                if (linkedVariantId != null && projects != null)
                {
                    var linkedOrganizationId = RhinoHelper.GetRhinoDocOrganizationId(activeRhinoDoc);
                    var linkedProjectId = RhinoHelper.GetRhinoDocProjectId(activeRhinoDoc);
                    if (linkedOrganizationId != null)
                    {
                        // Changing the organization selection raises OnOrganizationChanged, which
                        // itself refreshes objects and projects.
                        organizationComboBox.SelectedKey = linkedOrganizationId;
                        _state.OrganizationId = linkedOrganizationId;
                    }
                    _state.Project = await SyncHelper.FetchProject(linkedProjectId, RhinoHelper.PluginConfig); // project not found if it is not in "my projects"
                    if (_state.Project != null)
                    {
                        var projectVariants = _projectService.FetchVariantsForProject(_state.Project);
                        var linkedVariant = projectVariants.Find(v => v.Id == linkedVariantId);
                        // The combo boxes are filled and selected in code here, which raises
                        // OnProjectChanged and OnVariantChanged as their selections change.
                        UpdateProjectsComboBox(projects);
                        projectComboBox.SelectedKey = _state.Project.Id;
                        UpdateVariantsComboBox(projectVariants.OrderBy(v => v.Name).ToList());
                        if (linkedVariant != null)
                        {
                            variantComboBox.SelectedKey = linkedVariant.Id;
                            _state.Variant = linkedVariant;
                            // Restoring a linked variant marks every Zensavo layer dirty, so the
                            // next sync uploads the local drawing.
                            SetupOfflineSync();
                        }
                        else
                        {
                            linkedVariantMissing = true;
                            LogHelper.Debug("Linked variant not found in project", "[Zensavo] ");
                        }
                    }
                    else
                    {
                        linkedVariantMissing = true;
                        LogHelper.Debug("Linked project not found in users project", "[Zensavo] ");
                    }
                }
                UpdateSuperUserVisibility();
                UpdateStatusControl();
                SyncButtonText();
                swStartup.Stop();
                LogHelper.Debug("Startup finished in " + swStartup.ElapsedMilliseconds + "ms", "[Zensavo] ");
            }
            catch (Exception e)
            {
                EvnoLio.Logging.CaptureException(e);
                ShowError("Startup failed", e.Message);
            }
        }
        /// <summary>
        /// Used after restoring or relinking a variant without downloading: input data read from
        /// the document replaces _state.InputVariantData and every Zensavo sublayer is marked
        /// dirty, so the next sync uploads the whole local drawing.
        /// </summary>
        private void SetupOfflineSync()
        {
            // Nothing is restored when the document has no Zensavo root layer.
            var zensavoLayer = LayerHelper.FindZensavoLayer(activeRhinoDoc);
            if (zensavoLayer != null)
            {
                LayerHelper.SetupLayerSettings(_state.LayerSettings);
                // Check for existing input data
                var localInputVariantData = _syncService.FetchLocalInputVariantData();
                _state.InputVariantData.Clear();
                foreach (var kvp in localInputVariantData)
                {
                    _state.InputVariantData[kvp.Key] = kvp.Value;
                }

                // Mark existing layers as changed
                MarkSubLayersDirty(zensavoLayer);
                SetSyncStatus(SyncStatus.NotSynced);
            }
        }
        // Mark an existing layer including the sublayers as dirty
        private void MarkSubLayersDirty(Layer dirtyLayer)
        {

            // Depth-first: each layer is marked before its children, and MarkLayerDirty still
            // drops the root itself and the variant_stats layer.
            MarkLayerDirty(dirtyLayer);

            if (dirtyLayer.GetChildren() != null)
            {
                foreach (var layer in dirtyLayer.GetChildren())
                {
                    MarkSubLayersDirty(layer);
                }
            }
        }
        private bool FurnitureVisible()
        {
            return AuthHelper.UserLoggedIn && AuthHelper.HasUploadPlanObjectAccess();
        }
        /// <summary>
        /// The Object tab is shown when at least one organization is listed or the user may upload
        /// plan objects, and its object list is only refreshed when the tab is shown.
        /// </summary>
        private async Task UpdateFurniturePageVisibility()
        {
            furniturePage.Visible = organizationComboBox.Items.Count > 0 || FurnitureVisible();
            if (furniturePage.Visible)
                await RefreshObjects();
        }
        /// <summary>
        /// Re-reads the active Rhino document and the signed-in user, then shows either the sign-in
        /// layout on the Account tab at index 3 or the signed-in layout on the Project tab at index
        /// 0. When signed in it reloads organizations, projects and the Object tab, resets the
        /// status to NotSynced and registers WebSocket callbacks for resource, processing and
        /// data-update events. The overlay is switched off at the start and not switched back on
        /// here.
        /// </summary>
        public async Task Refresh()
        {
            if (!_isUIInitialized || signinLayout == null || signoutLayout == null ||
                organizationComboBox == null || projectPage == null || advancedPage == null ||
                aboutPage == null || tabControl == null || emailLabel == null)
                return;
            _state.ViewportOverlay.Enabled = false;
            activeRhinoDoc = RhinoDoc.ActiveDoc;
            activeRhinoDoc.Views.Redraw();
            CheckDocumentModelUnitSystem(null, null);
            var user = await AuthHelper.GetAuthenticatedUserAsync(RhinoHelper.PluginConfig);
            var isSignedin = user != null;
            signinLayout.Visible = !isSignedin;
            signoutLayout.Visible = isSignedin;
            organizationComboBox.Enabled = isSignedin;

            projectPage.Visible = isSignedin;
            advancedPage.Visible = isSignedin;
            aboutPage.Visible = isSignedin;
            furniturePage.Visible = isSignedin;

            // Keeps the overwrite option visible only while story walls are enabled, the same rule
            // WorkWithWalls_checkbox_CheckedChanged applies.
            overwriteWalls_checkbox.Visible = workWithStoryWalls_checkbox.Checked.Value;
            if (!isSignedin)
            {
                tabControl.SelectedIndex = 3;
            }
            else
            {
                emailLabel.Text = "Signed in as " + user.Email;

                tabControl.SelectedIndex = 0;
                SetProgress(true, -1, "Loading projects");
                await taskQueue.Enqueue(async () =>
                {
                    await RefreshOrganizations();
                });
                await taskQueue.Enqueue(async () =>
                {
                    await RefreshProjects();
                });
                await taskQueue.Enqueue(async () =>
                {
                    await UpdateFurniturePageVisibility();
                });
                UpdateSuperUserVisibility();
                SetProgress(false);
                SetSyncStatus(SyncStatus.NotSynced);

                await webSocketHelper.SetupCallBacks(
                    (resourceType, resourceId) => OnResourceChanged(resourceType, resourceId),
                    (variantId,updateFromThisClient) => OnVariantProcessed(variantId, updateFromThisClient),
                    (variantId, paths) => OnVariantDataUpdated(variantId, paths),
                    RhinoHelper.PluginConfig,
                    true
                );
            }
        }
        /// <summary>
        /// Switching between development and production signs the user out, closes the WebSocket
        /// and clears the project, variant and lists before Refresh, so selections from the
        /// previous environment are dropped.
        /// </summary>
        protected async void OnEnvironmentChanged()
        {
            RhinoHelper.PluginConfig.SetEnvironmentName(environment_checkbox.Checked.Value ? "development" : "production");
            AuthHelper.SignoutUser(RhinoHelper.PluginConfig);
            await webSocketHelper.CloseWebSocket();
            ClearData();
            ResetSuperUser();
            await Refresh();
        }
        /// <summary>
        /// Stores the flag and reloads the logging configuration so the new debug setting takes
        /// effect at once.
        /// </summary>
        protected void OnDebugChanged()
        {
            RhinoHelper.PluginConfig.SetDebug(debug_checkbox.Checked.Value);
            LogHelper.LoadConfig(); // use new config
        }
        /// <summary>
        /// The early return matters because UpdateSuperUserVisibility writes
        /// ConfigHelper.assumeSuperUser back into the checkbox, which raises this handler again;
        /// with the value already equal it stops there. The checkbox stays disabled while
        /// organizations and projects reload. On failure the flag and checkbox are reset to false,
        /// and the resulting second call returns at the same check.
        /// </summary>
        private async void OnSuperUserChanged()
        {
            var on = superUser_checkbox.Checked.GetValueOrDefault();
            if (on == ConfigHelper.assumeSuperUser)
                return;

            ConfigHelper.assumeSuperUser = on;

            AnalyticsHelper.Track("superuser_toggled");

            // Reset org selection when toggled so we fall back to personal/first org
            if (!on)
            {
                organizationComboBox.SelectedIndex = -1;
                _state.OrganizationId = null;
            }

            superUser_checkbox.Enabled = false;
            try
            {
                await taskQueue.Enqueue(async () =>
                {
                    await RefreshOrganizations();
                });
                await taskQueue.Enqueue(async () =>
                {
                    await RefreshProjects();
                });
                UpdateSuperUserVisibility();
            }
            catch (System.Exception e)
            {
                ConfigHelper.assumeSuperUser = false;
                superUser_checkbox.Checked = false;
                EvnoLio.Logging.CaptureException(e);
                ShowError("Failed to change super user access", e.Message);
            }
            finally
            {
                superUser_checkbox.Enabled = true;
            }
        }
        /// <summary>
        /// With a trimmed project id in ConfigHelper.superUserProjectAccess, UpdateProjectsComboBox
        /// no longer hides other organizations' projects, and the id is then selected and the
        /// Project tab shown. An empty box brings back the normal filtered list without changing
        /// the selection. A failure restores the previous access value.
        /// </summary>
        private async void LoadProject_Click(object sender, EventArgs e)
        {
            var previous = ConfigHelper.superUserProjectAccess;
            ConfigHelper.superUserProjectAccess = projectAccessTextBox.Text.Trim();
            AnalyticsHelper.Track("superuser_load_project");

            loadProject.Enabled = false;
            try
            {
                await taskQueue.Enqueue(async () =>
                {
                    await RefreshProjects();
                });
                if (ConfigHelper.superUserProjectAccess != "")
                {
                    projectComboBox.SelectedKey = ConfigHelper.superUserProjectAccess;
                    tabControl.SelectedPage = projectPage;
                }
            }
            catch (Exception ex)
            {
                ConfigHelper.superUserProjectAccess = previous;
                EvnoLio.Logging.CaptureException(ex);
                ShowError("Failed to load project", ex.Message);
            }
            finally
            {
                loadProject.Enabled = true;
            }
        }
        /// <summary>
        /// SetProgress hides the progress bar and passes the title as the status message, so the
        /// Project tab label also shows the error title while a variant is selected. Then the
        /// message dialog is shown and the message is sent to analytics.
        /// </summary>
        protected void ShowError(string title, string message)
        {
            SetProgress(false, -1, title);
            UIThreadHelper.ShowError(message, title);
            AnalyticsHelper.Track("error", new Dictionary<string, object> { { "message", message } });
        }
        /// <summary>
        /// Starts SSO: the login address is obtained, both login timers are stopped and started
        /// again so the one-second poll and the three-minute limit begin from zero, and the browser
        /// is opened. PollLogin handles the rest, and the sign-in button stays disabled until a
        /// poll finishes, fails or is cancelled.
        /// </summary>
        protected void OnSigninSsoButton()
        {
            AnalyticsHelper.Track("sso_signin");
            var loginUrl = AuthHelper.InitiateSSOLogin(RhinoHelper.PluginConfig);
            // Start polling
            _pollTimer.Stop();
            _timeoutTimer.Stop();

            _pollTimer.Start();
            _timeoutTimer.Start();

            loginProgressBar.Visible = true;
            cancelLogin.Visible = true;
            signin_button.Enabled = false;
            try
            {
                System.Diagnostics.Process.Start(new ProcessStartInfo(loginUrl) { UseShellExecute = true });
            }
            catch (System.Exception)
            {
                var dialog = new OpenUrlFailureDialog(loginUrl);
                dialog.ShowModal(Application.Instance.MainForm);
            }
        }
        /// <summary>
        /// Stops both login timers and puts the sign-in controls back into their idle state.
        /// </summary>
        private void OnCancelLoginClick()
        {
            _pollTimer.Stop();
            _timeoutTimer.Stop();

            loginProgressBar.Visible = false;
            cancelLogin.Visible = false;
            signin_button.Enabled = true;
        }
        /// <summary>
        /// Fires once, three minutes after sign-in starts; PollLogin reads _timeoutTimer.Enabled
        /// and, once it is false, reports a timeout at its next empty result instead of polling
        /// again.
        /// </summary>
        private void TimeOutPoll(object sender, ElapsedEventArgs e)
        {
            _timeoutTimer.Enabled = false; // stop trying to login
        }

        /// <summary>
        /// Runs on a timer thread; each empty result starts the one-second one-shot poll again, so
        /// polls never overlap. A poll that fails to reach the server counts as an empty result.
        /// </summary>
        private async void PollLogin(object sender, ElapsedEventArgs e)
        {
            string pollResult = null;
            try { pollResult = await SyncHelper.PollSSO(RhinoHelper.PluginConfig); }
            catch (Exception ex) { EvnoLio.Logging.CaptureException(ex); }
            if (pollResult == null || pollResult == "")
            {
                // Example: if a poll 90 seconds after sign-in returns empty, the limit timer is
                // still enabled, so the one-second poll starts again; after the limit has passed
                // the next empty result shows the timeout instead.
                if (_timeoutTimer.Enabled)
                {
                    _pollTimer.Stop();
                    _pollTimer.Start();
                }
                else
                {
                    UIThreadHelper.ShowError("Login timed out, please try again", "Login failed");
                    await UIThreadHelper.InvokeOnUIThreadAsync(() =>
                    {
                        loginProgressBar.Visible = false;
                        cancelLogin.Visible = false;
                        signin_button.Enabled = true;
                    });
                }
            }
            else
            {
                // A non-empty result is used as the SSO code; the poll timer is not restarted in
                // this branch, so polling ends here whether the login succeeds or fails.
                try
                {
                    await AuthHelper.LogInWithSSOCode(pollResult, RhinoHelper.PluginConfig);
                    await Application.Instance.InvokeAsync(async () =>
                    {
                        // Successful poll
                        ResetSuperUser(); // Superuser always disabled at login
                        await Refresh();

                        loginProgressBar.Visible = false;
                        cancelLogin.Visible = false;
                        signin_button.Enabled = true;
                    });
                }
                catch (Exception ex)
                {
                    UIThreadHelper.ShowError("Failed to login: " + ex.Message, "Login failed");
                    await UIThreadHelper.InvokeOnUIThreadAsync(() =>
                    {
                        loginProgressBar.Visible = false;
                        cancelLogin.Visible = false;
                        signin_button.Enabled = true;
                    });
                }
            }
        }
        /// <summary>
        /// Shows the super-user controls only to users allowed to assume super user; for anyone
        /// else the flag and project access are cleared first. Assigning Checked at the end raises
        /// OnSuperUserChanged, which returns at once because the value already matches the flag.
        /// </summary>
        private void UpdateSuperUserVisibility()
        {
            if (!_isUIInitialized || superUser_checkbox == null ||
                superUserLabel == null ||
                projectAccessLabel == null ||
                projectAccessTextBox == null ||
                loadProject == null ||
                copyGeometryToZensavoJson == null)
                return;
            var can = AuthHelper.CanAssumeSuperUser();
            if (!can)
            {
                ConfigHelper.assumeSuperUser = false;
                ConfigHelper.superUserProjectAccess = "";
                projectAccessTextBox.Text = "";
            }
            superUserLabel.Visible = can;
            superUser_checkbox.Visible = can;
            projectAccessLabel.Visible = can;
            projectAccessTextBox.Visible = can;
            loadProject.Visible = can;
            copyGeometryToZensavoJson.Visible = can;
            superUser_checkbox.Checked = ConfigHelper.assumeSuperUser;
        }
        /// <summary>
        /// Called at sign-in, sign-out and environment change, so super-user access never carries
        /// over from a previous session.
        /// </summary>
        private void ResetSuperUser()
        {
            ConfigHelper.assumeSuperUser = false;
            ConfigHelper.superUserProjectAccess = "";
            if (projectAccessTextBox != null) projectAccessTextBox.Text = "";
            UpdateSuperUserVisibility();
        }
        /// <summary>
        /// Callback given to the IO service. When no data layer exists the overlay state is left
        /// unchanged.
        /// </summary>
        void ToggleViewportOverlayVisibility()
        {
            var dataLayerIndex = activeRhinoDoc.Layers.FindByFullPath(LayerHelper.dataFullPath, RhinoMath.UnsetIntIndex);
            if (dataLayerIndex == RhinoMath.UnsetIntIndex) return;
            var dataLayer = activeRhinoDoc.Layers[dataLayerIndex];

            var zensavoLayer = LayerHelper.FindZensavoLayer(activeRhinoDoc);
            // The overlay is shown only while both the Zensavo root and the data layer are visible.
            _state.ViewportOverlay.Enabled = zensavoLayer.IsVisible && dataLayer.IsVisible;
        }
        /// <summary>
        /// Runs on project selection changes once the services exist; the service returns the
        /// variants of the chosen project, which replace the variant list sorted by name. A null
        /// result leaves the variant list as it was.
        /// </summary>
        protected void OnProjectChanged()
        {
            if (_projectService == null) return;
            if (!_isUIInitialized || projectComboBox == null || variantComboBox == null) return;
            if (projectComboBox.SelectedValue == null) return;
            var selectedProject = (projectComboBox.SelectedValue as ListItem)?.Tag as Project;
            if (selectedProject == null) return;
            var variants = _projectService.HandleProjectChange(selectedProject);
            if (variants != null)
            {
                UpdateVariantsComboBox(variants.OrderBy(v => v.Name).ToList());
            }
        }
        /// <summary>
        /// Enter moves focus from the project box to the variant box and from there to the sync
        /// button, giving a keyboard path through the Project tab.
        /// </summary>
        void ProjectComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Enter) variantComboBox.Focus();
        }
        void VariantComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Enter) syncButton.Focus();
        }
        /// <summary>
        /// Archived variants are dropped, with a missing Archived flag treated as not archived. The
        /// combo box is only visible when two or more remain; with exactly one it stays hidden but
        /// is selected automatically, which still raises OnVariantChanged. Example: three variants
        /// with one archived show two, and only the previous key, if still listed, is reselected.
        /// </summary>
        private void UpdateVariantsComboBox(List<Variant> variants)
        {
            if (!_isUIInitialized || variantComboBox == null || variantComboBoxLabel == null || variants == null)
                return;
            var selectedVariant = variantComboBox.SelectedKey;

            variantComboBox.Items.Clear();
            var filteredVariants = variants.Where(v => !v.Archived.GetValueOrDefault()).ToList();

            foreach (var variant in filteredVariants)
            {
                ListItem customListItem = new ListItem { Text = variant.Name, Key = variant.Id, Tag = variant };
                variantComboBox.Items.Add(customListItem);
            }

            variantComboBox.Visible = variantComboBox.Items.Count > 1;
            variantComboBoxLabel.Visible = variantComboBox.Visible;

            if (selectedVariant != null && selectedVariant != "")
                variantComboBox.SelectedKey = selectedVariant;

            if (filteredVariants.Count == 1) variantComboBox.SelectedIndex = 0; // Only one variant automatically select it
            variantComboBox.Enabled = filteredVariants.Count > 0;
        }
        /// <summary>
        /// Without a named variant there is nothing to upload to, so No is returned without asking;
        /// otherwise Yes is the default button.
        /// </summary>
        private DialogResult AskIfSync()
        {
            if (_state.Variant == null || _state.Variant.Name == null) return DialogResult.No;
            return UIThreadHelper.ShowDialog(this, "Sync changes to " + _state.Variant.Name + "?", "Sync Changes",
                MessageBoxButtons.YesNoCancel,
                        MessageBoxType.Question, MessageBoxDefaultButton.Yes);
        }
        /// <summary>
        /// Accepts the same six unit systems as CheckDocumentModelUnitSystem. For any other system,
        /// Yes converts the document to millimeters with scaling enabled and counts as valid; No
        /// and Cancel return false so the caller stops.
        /// </summary>
        private bool CheckDocumentValidUnits()
        {
            var documentUnitsValid = activeRhinoDoc.ModelUnitSystem == UnitSystem.Centimeters
                                    || activeRhinoDoc.ModelUnitSystem == UnitSystem.Millimeters
                                    || activeRhinoDoc.ModelUnitSystem == UnitSystem.Meters
                                    || activeRhinoDoc.ModelUnitSystem == UnitSystem.Inches
                                    || activeRhinoDoc.ModelUnitSystem == UnitSystem.Feet
                                    || activeRhinoDoc.ModelUnitSystem == UnitSystem.Decimeters;
            if (documentUnitsValid) return true;

            var dialogResult = UIThreadHelper.ShowDialog(this, "Zensavo currently only supports Rhino documents in meters, decimenters, centimeters, millimeters, feet or inches. This document is in " + activeRhinoDoc?.ModelUnitSystem.ToString().ToLower() + ". Do you want to change the document to millimeters?", "Document not in milimeters or feet",
                MessageBoxButtons.YesNoCancel,
                        MessageBoxType.Warning, MessageBoxDefaultButton.No);
            if (dialogResult == DialogResult.Yes)
            {
                activeRhinoDoc.AdjustModelUnitSystem(UnitSystem.Millimeters, true);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Switches the document to the variant selected in the combo box. Pending edits are first
        /// offered for upload to the current variant, and Cancel or failed geometry validation put
        /// the previous selection back and stop. The chosen upload is awaited before _state.Variant
        /// is reassigned. Then local data, dirty layers and the overlay are reset, the Zensavo
        /// layers prepared, input and output data downloaded, and the document linked to the new
        /// variant and project.
        /// </summary>
        protected async Task LoadVariant()
        {
            var selectedVariant = ((ListItem)variantComboBox.SelectedValue).Tag as Variant;
            if (selectedVariant == null || _state.Variant == selectedVariant) return;
            if (!CheckDocumentValidUnits())
                return;
            LayerHelper.SetupLayerSettings(_state.LayerSettings);
            var previousVariantId = _state.Variant?.Id;

            var uploadVariantData = false;
            if (_state.SyncStatus == SyncStatus.NotSynced && _state.DirtyLayers.Count > 0)
            {
                var dialogResult = AskIfSync();
                // Yes : Upload current variant data to previous 
                // No : don't upload
                // Cancel : do nothing
                if (dialogResult == DialogResult.Cancel)
                {
                    // Putting the previous key back raises OnVariantChanged again for the variant
                    // that is still loaded.
                    variantComboBox.SelectedKey = _state.Variant?.Id;
                    return;
                }
                else if (dialogResult == DialogResult.Yes)
                {
                    uploadVariantData = true;
                    var zensavoLayer = LayerHelper.FindZensavoLayer(activeRhinoDoc);
                    if (!ValidGeometryHelper.CheckGeometry(activeRhinoDoc, _syncService.GetDirtyLayers(),
                        ValidGeometryHelper.InvalidGeometry, zensavoLayer))
                    {
                        variantComboBox.SelectedKey = _state.Variant?.Id;
                        return;
                    }
                }
                else if (dialogResult == DialogResult.No)
                {
                    // discard local changes
                    uploadVariantData = false;
                }
            }
            if (uploadVariantData) // Do the upload later after the load when we are connected to the new variant pipeline
            {
                // Example: two dirty layers that translate to the same data path give one entry
                // after Distinct, so that path is uploaded once; the story-wall and window flags
                // are passed separately.
                var localChangedInputDataPaths = _syncService.GetDirtyLayers()
                    .Select(layerPath => LayerHelper.TranslateLayerPathToDataPath(layerPath))
                    .Distinct().ToList();
                
                await taskQueue.Enqueue(async () =>
                {
                    await _syncService.UploadInputVariantData(localChangedInputDataPaths, _state.DirtyStoryWalls, _state.DirtyWindows);
                });
            }
            _state.Variant = selectedVariant;
            LogHelper.Debug("Selected variant " + _state.Variant.Id, "[Zensavo] ");
            try
            {
                _state.InputVariantData.Clear();
                _syncService.ClearDirtyLayers();
                _state.ViewportOverlay.Enabled = false;
                _state.ViewportOverlay.Clear();
                _state.ViewportOverlay.DataAssigned = false;
                // IsWritingToRhino is set around layer preparation so the layer and object events
                // it causes are ignored by the dirty-tracking handlers; the finally block clears
                // the flag again if preparation throws.
                _state.IsWritingToRhino = true;
                LayerHelper.PrepareZensavoLayers(activeRhinoDoc, _state.LayerSettings);
                _state.IsWritingToRhino = false;
                _state.ViewportOverlay.DataAssigned = false;
                List<VariantDataInfo> variantDataInfos = new List<VariantDataInfo>();
                // Input and output are downloaded in one queued task, and the variant-loaded event
                // is raised only after both have been written to the document.
                await taskQueue.Enqueue(async () =>
                {
                    variantDataInfos = await DownloadInputVariantData();
                    await _syncService.DownloadOutputVariantData(variantDataInfos, _ioService.WriteOutputVariantDataToRhino);
                    _state.RaiseVariantLoaded();
                });
                if (_state.Variant != null) _projectService.LinkFileToVariant(_state.Variant, organizationComboBox.SelectedKey);
                if (_state.Project != null) _projectService.LinkFileToProject(_state.Project);
            }
            catch (Exception e)
            {
                LogHelper.Debug($"ERROR {e}", "[Zensavo] ");
                EvnoLio.Logging.CaptureException(e);
                ShowError("Load variant failed", e.Message);
            }
            finally
            {
                SetControlsEnabled(true);
                SyncButtonText();
                _state.IsWritingToRhino = false;
            }
            activeRhinoDoc.Views.Redraw();
            AnalyticsHelper.Track("load_success");
        }
        /// <summary>
        /// Returns null without a variant. It refetches the project that owns the variant, so
        /// _state.Project follows the variant, then reads the manifest and the remote input data
        /// while reporting progress. A download failure sets Error, hides the progress and rethrows
        /// to the caller. Remote data is merged into _state.InputVariantData and written into the
        /// document, and the manifest is returned for the output download.
        /// </summary>
        protected async Task<List<VariantDataInfo>> DownloadInputVariantData()
        {
            if (_state.Variant == null) return null;

            _state.Project = await SyncHelper.FetchProject(_state.Variant.ProjectId, RhinoHelper.PluginConfig);
            SetSyncStatus(SyncStatus.DownloadingInput);
            SetProgress(true, 0, "Receiving geometry");
            Dictionary<string, VariantData> remoteInputVariantData = null;
            List<VariantDataInfo> variantDataInfos;
            try
            {
                variantDataInfos = await SyncHelper.FetchManifestData(_state.Variant.Id, RhinoHelper.PluginConfig);
                remoteInputVariantData = await _syncService.FetchRemoteInputVariantData(
                    progress => SetProgress(true, progress, "Receiving geometry"),
                    variantDataInfos,
                    null);
            }
            catch (Exception e)
            {
                SetSyncStatus(SyncStatus.Error);
                EvnoLio.Logging.CaptureException(e);
                LogHelper.WriteError($"DownloadingInputVariantData failed {e.Message}", "[Zensavo] ");
                SetProgress(false);
                throw;
            }

            if (remoteInputVariantData != null)
            {
                _syncService.SetAndMergeInputVariantData(remoteInputVariantData);
                _syncService.WriteInputVariantDataToRhino(_state.InputVariantData);
            }
            return variantDataInfos;
        }
        /// <summary>
        /// Same sequence as an environment change, plus hiding the organization controls; Refresh
        /// then shows the sign-in layout on the Account tab.
        /// </summary>
        protected async void OnSignoutButton()
        {
            AnalyticsHelper.Track("signout");
            AuthHelper.SignoutUser(RhinoHelper.PluginConfig);
            await webSocketHelper.CloseWebSocket();
            ClearData();
            ResetSuperUser();
            organizationComboBox.Visible = false;
            organizationLabel.Visible = false;
            await Refresh();
        }
        /// <summary>
        /// Clears the project, variant and organization in state and the data stores of all five
        /// combo boxes; dirty layers and the document link are left as they are.
        /// </summary>
        protected void ClearData()
        {
            _state.Project = null;
            _state.Variant = null;
            _state.OrganizationId = null; // Clear custom organization
            projectComboBox.DataStore = null;
            variantComboBox.DataStore = null;
            objectComboBox.DataStore = null;
            objectScopeComboBox.DataStore = null;
            organizationComboBox.DataStore = null;
        }
        /// <summary>
        /// Prefers the organization combo box key and falls back to _state.OrganizationId only when
        /// the combo box has no selection.
        /// </summary>
        private string GetSelectedOrganizationId()
        {
            var orgId = organizationComboBox?.SelectedKey;
            if (string.IsNullOrEmpty(orgId) && !string.IsNullOrEmpty(_state.OrganizationId))
                orgId = _state.OrganizationId;

            return orgId;
        }
        /// <summary>
        /// Unless a super-user project id is set, projects owned by an organization other than the
        /// selected one are skipped, while projects whose owner type is not organization are always
        /// listed. Example: with organization A selected, a project owned by organization B is
        /// hidden and a project with another owner type is shown.
        /// </summary>
        void UpdateProjectsComboBox(List<Project> projects)
        {
            if (!_isUIInitialized || projectComboBox == null || organizationComboBox == null || projects == null)
                return;
            var selectedProject = projectComboBox.SelectedKey;

            projectComboBox.Items.Clear();
            var orgId = GetSelectedOrganizationId();
            foreach (var project in projects)
            {
                if (ConfigHelper.superUserProjectAccess == "" && project.OwnerId != orgId && project.OwnerType == "organization")
                    continue;
                ListItem customListItem = new ListItem { Text = project.Name, Key = project.Id, Tag = project };
                projectComboBox.Items.Add(customListItem);
            }

            if (selectedProject != null && selectedProject != "")
                projectComboBox.SelectedKey = selectedProject;
        }
        /// <summary>
        /// Rebuilds the list, restores the previous key and shows the combo box and its label only
        /// when there is more than one organization to choose from.
        /// </summary>
        void UpdateOrganizationsComboBox(List<Organization> organizations)
        {
            if (!_isUIInitialized || organizationComboBox == null || organizationLabel == null || organizations == null)
                return;
            var selectedOrganization = organizationComboBox.SelectedKey;

            organizationComboBox.Items.Clear();
            foreach (var organization in organizations)
            {
                ListItem customListItem = new ListItem { Text = organization.Name, Key = organization.Id, Tag = organization };
                organizationComboBox.Items.Add(customListItem);
            }

            if (selectedOrganization != null && selectedOrganization != "")
                organizationComboBox.SelectedKey = selectedOrganization;
            organizationComboBox.Visible = organizationComboBox.Items.Count > 1;
            organizationLabel.Visible = organizationComboBox.Visible;
        }
        /// <summary>
        /// Reloads projects for the selected organization while keeping the user's choice: the
        /// previous project and variant keys are read before the list is rebuilt and selected again
        /// afterwards. If the previous project is no longer listed, the project and variant
        /// selections and the variant list are cleared. The project combo box is disabled only
        /// while the fetch runs.
        /// </summary>
        protected async Task RefreshProjects()
        {
            if (_projectService == null) return;
            if (!_isUIInitialized || projectComboBox == null || organizationComboBox == null || variantComboBox == null)
                return;

            var orgId = GetSelectedOrganizationId();
            var selectedProjectId = projectComboBox.SelectedKey;
            var selectedVariantId = variantComboBox.SelectedKey;

            projectComboBox.Enabled = false; // Disable until we have loaded new projects

            // Let service fetch projects
            projects = await _projectService.FetchProjectsAsync(orgId);
            projectComboBox.Enabled = true;
            UpdateProjectsComboBox(projects);

            if (selectedProjectId != null)
            {
                projectComboBox.SelectedKey = selectedProjectId;
                var project = (projectComboBox.SelectedValue as ListItem)?.Tag as Project;
                if (project != null)
                {
                    // Let service fetch variants for project
                    var projectVariants = _projectService.FetchVariantsForProject(project);
                    UpdateVariantsComboBox(projectVariants.OrderBy(v => v.Name).ToList());
                    if (selectedVariantId != null)
                        variantComboBox.SelectedKey = selectedVariantId;
                    else
                        variantComboBox.SelectedKey = null;
                }
                else
                {
                    projectComboBox.SelectedKey = null;
                    variantComboBox.DataStore = null;
                    variantComboBox.SelectedKey = null;
                }
            }
        }

        /// <summary>
        /// Fetches the user and the organizations merged by the project service, then fills both
        /// the organization combo box and the Object tab's scope combo box. A previous selection is
        /// kept; with none, the service's default index is selected, and a negative index leaves
        /// nothing selected. The combo box is enabled only with more than one organization.
        /// </summary>
        private async Task RefreshOrganizations()
        {
            if (_projectService == null) return;
            if (!_isUIInitialized || organizationComboBox == null) return;
            
            var selectedOrganizationId = organizationComboBox.SelectedKey;
            var user = await SyncHelper.GetUser(RhinoHelper.PluginConfig);
            
            // Let service fetch and merge organizations
            var organizations = await _projectService.FetchOrganizationsAsync(user);
            
            UpdateOrganizationsComboBox(organizations);
            UpdateObjectScopeComboBox(organizations, user?.Memberships);
            
            if (selectedOrganizationId != null && selectedOrganizationId != "")
            {
                organizationComboBox.SelectedKey = selectedOrganizationId;
            }
            else
            {
                // Let service determine default organization
                var defaultOrgIndex = _projectService.FindDefaultOrganizationIndex(organizations);
                if (defaultOrgIndex >= 0)
                {
                    organizationComboBox.SelectedIndex = defaultOrgIndex;
                }
            }

            organizationComboBox.Enabled = organizations.Count > 1;
        }
        /// <summary>
        /// Only organizations where one of the user's memberships has the role owner are offered,
        /// after the always present Personal entry with key "". Example: owner of X and plain
        /// member of Y gives Personal and X, and the combo box is enabled because it has two items.
        /// A previous choice is restored, otherwise Personal is selected.
        /// </summary>
        private void UpdateObjectScopeComboBox(List<Organization> organizations, List<Membership> memberships)
        {
            if (!_isUIInitialized || objectScopeComboBox == null || objectScopeLabel == null)
                return;

            var ownerOrgIds = new HashSet<string>();
            if (memberships != null)
            {
                foreach (var m in memberships)
                {
                    if (m.Role == "owner")
                        ownerOrgIds.Add(m.OrganizationId);
                }
            }

            var selectedScope = objectScopeComboBox.SelectedKey;

            _isUpdatingObjectScope = true;
            objectScopeComboBox.Items.Clear();

            // Personal option always available
            objectScopeComboBox.Items.Add(new ListItem { Text = "Personal", Key = "" });

            if (organizations != null)
            {
                foreach (var org in organizations)
                {
                    if (ownerOrgIds.Contains(org.Id))
                        objectScopeComboBox.Items.Add(new ListItem { Text = org.Name, Key = org.Id });
                }
            }

            if (!string.IsNullOrEmpty(selectedScope))
                objectScopeComboBox.SelectedKey = selectedScope;

            // Default to Personal if nothing selected
            if (objectScopeComboBox.SelectedIndex < 0)
                objectScopeComboBox.SelectedIndex = 0;

            _isUpdatingObjectScope = false;
            objectScopeComboBox.Enabled = objectScopeComboBox.Items.Count > 1;
        }
        /// <summary>
        /// Clearing both selections raises the combo box handlers, then the project service does
        /// the unlinking, the dirty-layer set is emptied and the Project tab is shown with a
        /// refreshed status.
        /// </summary>
        private void UnlinkFile()
        {
            // Clear combobox, layers and layersettings
            projectComboBox.SelectedIndex = -1;
            variantComboBox.SelectedIndex = -1;
            variantComboBox.DataStore = null;
            _projectService.UnlinkFile();
            _syncService.ClearDirtyLayers();
            tabControl.SelectedIndex = 0;
            UpdateStatusControl(); // progress normal
        }
        protected void OnUnlinkFileClick()
        {
            AnalyticsHelper.Track("unlink_file_button");
            try
            {
                UnlinkFile();
            }
            catch (Exception e)
            {
                EvnoLio.Logging.CaptureException(e);
                ShowError("Unlink file failed", e.Message);
            }
        }
        void UnlinkAndRemoveData_Click(object sender, EventArgs e)
        {
            AnalyticsHelper.Track("unlink_file_button_remove_data");
            try
            {
                projectComboBox.SelectedIndex = -1;
                variantComboBox.SelectedIndex = -1;
                variantComboBox.DataStore = null;
                // Same as UnlinkFile, except the service also removes the Zensavo layers and blocks.
                _projectService.UnlinkFileAndRemoveData();
                _syncService.ClearDirtyLayers();
                tabControl.SelectedIndex = 0;
                UpdateStatusControl();
            }
            catch (Exception ex)
            {
                EvnoLio.Logging.CaptureException(ex);
                ShowError("Unlink file and remove data failed", ex.Message);
            }
        }
        /// <summary>
        /// Null action ids are dropped first, and with none left nothing happens. The remaining ids
        /// are awaited together; a timeout or a null status counts as Timeout and any other
        /// exception as an Error entry, so one failing action never stops the others from being
        /// collected.
        /// </summary>
        private async void WaitForProcessing(string variantId, List<string> actionIds)
        {
            actionIds = actionIds.Where(id => id != null).ToList();
            if (actionIds.Count == 0) return;

            OnVariantProcessing(variantId);
            var statuses = await Task.WhenAll(actionIds.Select(async id =>
            {
                try { return await SyncHelper.WaitForAction(id, RhinoHelper.PluginConfig) ?? "Timeout"; }
                catch (TimeoutException) { return "Timeout"; }
                catch (Exception ex) { return $"Error {ex.Message}"; }
            }));
            // Example: ids a, null and b become a and b; statuses ready and Timeout start the
            // download for the ready result and then report Compute failed for 1 of 2 actions,
            // listing b: Timeout. When every status is Timeout the method returns without an
            // error.
            if (statuses.Contains("ready")) OnVariantProcessed(variantId, true);
            else if (statuses.All(s => s == "Timeout")) return;
            var problems = Enumerable.Range(0, actionIds.Count)
                .Where(i => statuses[i] != "ready").Select(i => $"{actionIds[i]}: {statuses[i]}").ToList();
            if (problems.Count > 0)
                OnError($"Compute failed for {problems.Count} of {actionIds.Count} actions",
                    "variant:" + variantId + "\r\n" + string.Join("\r\n", problems));
        }
        /// <summary>
        /// Ignored for any variant other than the loaded one. For the loaded variant it shows an
        /// indeterminate Computing bar, stops the start-signal timer and starts the compute
        /// timeout.
        /// </summary>
        public void OnVariantProcessing(string variantId)
        {
            Application.Instance.Invoke(() =>
            {
                if (_state.Variant == null || variantId != _state.Variant.Id) return;
                SetProgress(true, -1, "Computing");
                waitingForProcessingStartTimer.Stop();
                SetProcessingStatus(ProcessingStatus.Processing);
            });
        }
        /// <summary>
        /// Marshals to the UI thread, stops the compute timeout by setting Failed, logs the
        /// detailed message and shows only the short one to the user.
        /// </summary>
        public void OnError(string message, string messageLog)
        {
            Application.Instance.Invoke(() =>
            {
                SetProcessingStatus(ProcessingStatus.Failed);
                EvnoLio.Logging.CaptureError(message + "\r\n" + messageLog);
                ShowError("Operation failed", message);
            });
        }

        /// <summary>
        /// WebSocket callback. Variant and project changes always refresh the project lists, and
        /// any resource does when auto-sync is on; otherwise the status is only set to NotSynced.
        /// </summary>
        public async void OnResourceChanged(string resourceType, string resourceId)
        {
            await Application.Instance.InvokeAsync(async () =>
            {
                try
                {
                    if (autoSync_checkbox.Checked.Value || resourceType == "variant" || resourceType == "project")
                    {
                        await taskQueue.Enqueue(RefreshProjects);
                    }
                    else
                    {
                        SetSyncStatus(SyncStatus.NotSynced);
                    }
                }
                catch (Exception e)
                {
                    EvnoLio.Logging.CaptureException(e);
                    ShowError("OnResourceChanged failed to reload projects", e.Message);
                }
            });
        }

        /// <summary>
        /// Only the loaded variant is handled, and an update started by another client only when
        /// auto-sync is on. It marks processing as done, which stops the compute timeout, then
        /// downloads input groups and output data as two queued steps, groups first.
        /// </summary>
        public async void OnVariantProcessed(string variantId, bool updateFromThisClient)
        {
            await Application.Instance.InvokeAsync(async () =>
            {
                if (_state.Variant == null || variantId != _state.Variant.Id) return;
                if (!updateFromThisClient && !autoSync_checkbox.Checked.Value) return;
                try
                {
                    SetProcessingStatus(ProcessingStatus.Processed);
                    await taskQueue.Enqueue(async () =>
                        {
                            await _syncService.DownloadInputGroups(); // Get the new input groups
                        });
                    await taskQueue.Enqueue(async () =>
                        {
                            await _syncService.DownloadOutputVariantData(null, _ioService.WriteOutputVariantDataToRhino); // new output data
                        });
                }
                catch (Exception e)
                {
                    EvnoLio.Logging.CaptureException(e);
                    ShowError("OnVariantProcessed failed to download new data", e.Message);
                }
            });
        }
        /// <summary>
        /// Only the loaded variant with a non-empty path list is handled. Any status except
        /// Processing and NotSynced, such as Synced or Error, becomes NotSynced first. With
        /// auto-sync on, the listed paths decide which downloads run.
        /// </summary>
        public async void OnVariantDataUpdated(string variantId, string[] dataPaths)
        {
            await Application.Instance.InvokeAsync(async () =>
            {
                if (dataPaths == null)
                {
                    // This should never happen but if it does we want to capture it to investigate
                    EvnoLio.Logging.CaptureWarningWithContext(
                        "WebSocket message received with null paths array",
                        new Dictionary<string, string>
                        {
                            { "operation", "OnVariantDataUpdated" },
                            { "component", "ZensavoPanel" }
                        },
                        new Dictionary<string, object>
                        {
                            { "variant_id", variantId }
                        });
                    return;
                }

                if (_state.Variant != null && variantId == _state.Variant.Id && dataPaths.Length > 0)
                {
                    try
                    {
                        if (_state.SyncStatus != SyncStatus.Processing && _state.SyncStatus != SyncStatus.NotSynced)
                            SetSyncStatus(SyncStatus.NotSynced);

                        if (autoSync_checkbox.Checked.HasValue && autoSync_checkbox.Checked.Value)
                        {
                            // We can do a really good job of only downloading what we need to
                            var inputData = Pipeline.VARIANT_DATA_INPUT_PATHS.Intersect(dataPaths).ToArray();
                            var outputData = Pipeline.VARIANT_DATA_OUTPUT_PATHS.Intersect(dataPaths).ToArray();

                            if (inputData.Any())
                            {
                                // Something local changed - mark as not synced so user can decide when to upload
                                SetSyncStatus(SyncStatus.NotSynced);
                            }
                            // Example: with auto-sync on, a path list holding only output paths
                            // starts one output download and no group download; a list containing
                            // inputs/groups downloads the groups and then the output.
                            if (dataPaths.Contains("inputs/groups"))
                            {
                                await _syncService.DownloadInputGroups();
                            }
                            if (outputData.Any() || dataPaths.Contains("inputs/groups"))
                            {
                                await _syncService.DownloadOutputVariantData(null, _ioService.WriteOutputVariantDataToRhino);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        EvnoLio.Logging.CaptureException(e);
                        ShowError("OnVariantDataUpdated failed to sync data", e.Message);
                    }
                }
            });
        }
        /// <summary>
        /// The overlay is turned off and the views redrawn before the handlers are removed, so the
        /// panel's overlay is no longer drawn after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _state.ViewportOverlay.Enabled = false;
            activeRhinoDoc.Views.Redraw();
            // The static document and login timer handlers are removed before disposal, so they
            // cannot hold on to a disposed panel.
            StopListeningForRhinoObjectChanges();
            _pollTimer.Elapsed -= PollLogin;
            _timeoutTimer.Elapsed -= TimeOutPoll;
            base.Dispose(disposing);
        }
        static DynamicLayout GetDefaultTabLayout()
        {
            var layout = new DynamicLayout();
            layout.DefaultSpacing = new Eto.Drawing.Size(5, 5);
            layout.DefaultPadding = new Padding(10);
            return layout;
        }
        /// <summary>
        /// Builds the normal UI and then hides every tab but About, whose title asks for an update;
        /// Startup returns after this, so the services are never created.
        /// </summary>
        private void InitializeComponentForceUpdate()
        {
            InitializeComponent(); // Make sure UI is initialized properly
                                   //Reset the standard tabs to hidden
            foreach (TabPage page in tabControl.Pages)
            {
                page.Visible = false;
            }
            aboutPage.Visible = true;
            tabControl.SelectedPage = aboutPage;
            aboutPage.Text = "Zensavo plugin is outdated, please Update";
            _isUIInitialized = true;
        }
        /// <summary>
        /// Pages are added in a fixed order that other code selects by index: 0 Project, 1 Object,
        /// 2 Advanced, 3 Account, 4 About. Only the Account page starts visible, and Refresh shows
        /// the others after sign-in. _isUIInitialized is set after Content is assigned, once every
        /// control field exists.
        /// </summary>
        private void InitializeComponent()
        {
            Styles.Add<Label>(zensavoLabel, lbl =>
            {
                if (!DarkMode())
                {
                    lbl.BackgroundColor = Colors.White;
                }
            });
            var accountPage = new TabPage
            {
                Text = "Account",
                Content = CreateAccountLayout()
            };
            projectPage = new TabPage
            {
                Text = "Project",
                Content = CreateProjectLayout(),
                Visible = false
            };
            advancedPage = new TabPage
            {
                Text = "Advanced",
                Content = CreateAdvancedLayout(),
                Visible = false
            };
            furniturePage = new TabPage
            {
                Text = "Object",
                Content = CreateObjectsLayout(),
                Visible = false
            };
            aboutPage = new TabPage
            {
                Text = "About",
                Content = CreateAboutLayout(),
                Visible = false
            };
            tabControl = new TabControl();
            tabControl.Pages.Add(projectPage);
            tabControl.Pages.Add(furniturePage);
            tabControl.Pages.Add(advancedPage);
            tabControl.Pages.Add(accountPage);
            tabControl.Pages.Add(aboutPage);
            this.Content = tabControl;
            _isUIInitialized = true;
        }
        bool DarkMode()
        {
            return Rhino.Runtime.HostUtils.RunningInDarkMode;
        }
        /// <summary>
        /// The update button starts hidden and the latest-version label starts with placeholder
        /// text; CheckForNewPluginVersion fills both in once the release query finishes.
        /// </summary>
        Control CreateAboutLayout()
        {
            var layout = GetDefaultTabLayout();
            var zensavoRunningVersionLabel = new Label
            {
                Text = "Running Version",
                Style = zensavoLabel
            };
            layout.AddRow(zensavoRunningVersionLabel);
            var zensavoRunningVersion = new Label
            {
                Text = RhinoHelper.PluginConfig.PluginVersion(),
                Style = zensavoLabel
            };
            layout.AddRow(zensavoRunningVersion);
            var zensavoLatestVersionLabel = new Label
            {
                Text = "Latest version",
                Style = zensavoLabel
            };
            layout.AddRow(zensavoLatestVersionLabel);
            zensavoButtonUpdate = new ZensavoEtoButton { Text = "Find latest version", Visible = false };
            zensavoButtonUpdate.Click += ZensavoButtonUpdate_Click;

            layout.AddRow(zensavoButtonUpdate);

            zensavoVersionLatest = new Label
            {
                Text = "unkown",
                Style = zensavoLabel
            };
            layout.AddRow(zensavoVersionLatest);

            // Push the buttons down
            layout.Add(null); // spacer
            return layout;
        }
        /// <summary>
        /// signinLayout and signoutLayout both sit on the Account tab and Refresh shows exactly one
        /// of them. The environment checkbox gets its Checked value before the handler is attached,
        /// so building the page does not trigger a sign-out.
        /// </summary>
        Control CreateAccountLayout()
        {
            signin_button = new ZensavoEtoButton { Text = "Sign In" };
            signin_button.Click += (sender, e) => OnSigninSsoButton();

            signout_button = new ZensavoEtoButton { Text = "Sign Out" };
            signout_button.Click += (sender, e) => OnSignoutButton();

            var signupText = new Label
            {
                Text = "No account? Go to the Zensavo web page to sign up!",
                Style = zensavoLabel
            };
            var signupButton = new ZensavoEtoButton { Text = "Go to floorplanning.example" };
            signupButton.Click += (sender, e) => OnSignupButtonClick();

            signinLayout = GetDefaultTabLayout();
            loginProgressBar = new ProgressBar
            {
                Height = 3,
                Value = 0,
                MinValue = 0,
                MaxValue = 100,
                Visible = false,
                Indeterminate = true
            };
            cancelLogin = new ZensavoEtoButton { Text = "Cancel", Visible = false };
            cancelLogin.Click += (sender, e) => OnCancelLoginClick();
            signinLayout.AddRow(loginProgressBar);
            signinLayout.AddRow(signin_button);
            signinLayout.AddRow(cancelLogin);
            signinLayout.AddSeparateRow(new Padding(10));
            signinLayout.AddRow(signupText);
            signinLayout.AddRow(signupButton);

            emailLabel = new Label
            {
                Style = zensavoLabel
            };

            signoutLayout = GetDefaultTabLayout();
            signoutLayout.Visible = false;
            signoutLayout.AddRow(emailLabel);
            signoutLayout.AddRow(signout_button);
            signoutLayout.AddSeparateRow(new Padding(10));

            var layout = GetDefaultTabLayout();
            layout.AddRow(signinLayout);
            layout.AddRow(signoutLayout);

            // Organization selection
            layout.AddSpace();
            organizationLabel = new Label { Text = "Organization", Style = zensavoLabel, Visible = false };
            layout.Add(organizationLabel, true);
            organizationComboBox = new ComboBox
            {
                ToolTip = "Currently selected Organization",
                AutoComplete = true,
                ID = "OrganizationComboBox",
                Visible = false
            };
            organizationComboBox.SelectedValueChanged += OnOrganizationChanged;
            layout.AddRow(organizationComboBox);
            layout.AddSpace();
            environment_checkbox = new CheckBox
            {
                Checked = RhinoHelper.PluginConfig.GetEnvironmentName() == "development",
                Text = "Development environment",
            };
            environment_checkbox.CheckedChanged += (sender, e) => OnEnvironmentChanged();
            layout.AddRow(environment_checkbox);
            layout.AddSpace();

            return layout;
        }
        /// <summary>
        /// Runs Rhino's PackageManager command in scripted form with a search for the plugin.
        /// </summary>
        private void ZensavoButtonUpdate_Click(object sender, EventArgs e)
        {
            RhinoApp.RunScript("-PackageManager _Search Zensavo", false);
        }
        /// <summary>
        /// No selection, as after OnSuperUserChanged clears the index to -1, changes nothing.
        /// Otherwise the organization is stored and objects and projects are refreshed directly,
        /// not through taskQueue.
        /// </summary>
        private async void OnOrganizationChanged(object sender, EventArgs e)
        {
            var orgKey = organizationComboBox.SelectedKey;
            if (string.IsNullOrEmpty(orgKey)) return;

            _state.OrganizationId = orgKey;
            await RefreshObjects();
            await RefreshProjects();
        }
        /// <summary>
        /// The project combo box starts disabled and the variant combo box hidden; RefreshProjects
        /// and UpdateVariantsComboBox change that once data arrives. The dummy label has the
        /// progress bar's 3-pixel height and is shown whenever the bar is hidden.
        /// </summary>
        Control CreateProjectLayout()
        {
            var layout = GetDefaultTabLayout();
            projectComboBox = new ComboBox
            {
                ToolTip = "Link Zensavo project to your Rhino file",
                AutoComplete = true,
                ID = "ProjectComboBox",
                Enabled = false
            };
            projectComboBox.SelectedValueChanged += (sender, e) => OnProjectChanged();
            projectComboBox.KeyUp += ProjectComboBox_KeyUp;
            variantComboBox = new ComboBox
            {
                ToolTip = "Link project variant to your Rhino file",
                AutoComplete = true,
                Enabled = false,
                Visible = false
            };
            variantComboBox.SelectedValueChanged += (sender, e) => OnVariantChanged();
            variantComboBox.KeyUp += VariantComboBox_KeyUp;

            layout.AddRow(new Label { Text = "Project", Style = zensavoLabel });
            layout.AddRow(projectComboBox);
            variantComboBoxLabel = new Label { Text = "Variant", Style = zensavoLabel, Visible = false };
            layout.AddRow(variantComboBoxLabel);
            layout.AddRow(variantComboBox);

            progressBar = new ProgressBar
            {
                Height = 3,
                Value = 0,
                MinValue = 0,
                MaxValue = 100
            };

            progressLabel = new Label
            {
                Style = zensavoLabel
            };
            progressBarLabelDummy = new Label
            {
                Height = 3,
                Width = 1,
                Visible = false,
                Style = zensavoLabel
            };
            layout.AddRow(progressLabel);
            layout.AddRow(progressBar);
            layout.AddRow(progressBarLabelDummy);
            // Left panel buttons

            syncButton = new ZensavoEtoButton { Text = "Load Variant", Width = 100, ToolTip = "Sync geometry with Zensavo", Enabled = false };
            syncButton.Click += (sender, e) => OnSyncButtonClick();

            // Row 2 - Left buttons
            layout.AddRow(syncButton);

            layout.AddSpace();
            return layout;
        }
        /// <summary>
        /// Checkbox states are read from config before their handlers are attached, so building the
        /// page neither rewrites the settings nor creates layers. The super-user controls start
        /// hidden and UpdateSuperUserVisibility shows them only for permitted users.
        /// </summary>
        private Control CreateAdvancedLayout()
        {
            var layout = GetDefaultTabLayout();
            layout.Padding = new Padding(0);
            layout.BeginScrollable(BorderType.None, new Padding(10));
            layout.AddRow(new Label { Style = zensavoLabel, Text = "Import" });
            var import2dButton = new ZensavoEtoButton { Text = "Import 2d", Width = 100, ToolTip = "Export plans as 2d data", Enabled = true };
            import2dButton.Click += OnImport2dClick;
            layout.AddRow(import2dButton);
            var import3dButton = new ZensavoEtoButton { Text = "Import 3d", Width = 100, ToolTip = "Import variant geometry to Rhino layer", Enabled = true };
            import3dButton.Click += (sender, e) => OnImport3dClick();
            layout.AddRow(import3dButton);
            layout.AddRow(new Label { Style = zensavoLabel, Text = "Unlink" });
            var unlinkButton = new ZensavoEtoButton { Text = "Unlink file but keep data", Width = 100, ToolTip = "Unlink Zensavo project from your Rhino file" };
            unlinkButton.Click += (sender, e) => OnUnlinkFileClick();
            layout.AddRow(unlinkButton);
            var unlinkAndRemoveDataButton = new ZensavoEtoButton { Text = "Unlink file and remove Data", Width = 100, ToolTip = "Unlink Zensavo project from your Rhino file and remove Zensavo layers and blocks" };
            unlinkAndRemoveDataButton.Click += UnlinkAndRemoveData_Click;
            layout.AddRow(unlinkAndRemoveDataButton);
            layout.AddRow(new Label { Style = zensavoLabel, Text = "Reload" });
            var forceReloadButton = new ZensavoEtoButton { Text = "Force Reload", Width = 100, ToolTip = "Reload all Zensavo data (projects, variants, and objects)" };
            forceReloadButton.Click += (sender, e) => OnReloadZensavoButtonClick();
            layout.AddRow(forceReloadButton);
            reloadObjects = new ZensavoEtoButton { Text = "Reset Objects", Width = 100, ToolTip = "Resets and reloads the objects", Visible = false };
            reloadObjects.Click += OnReloadObjectsClick;
            layout.AddRow(reloadObjects);
            // Settings
            layout.AddRow(new Label { Style = zensavoLabel, Text = "Settings" });
            autoSync_checkbox = new CheckBox
            {
                Checked = ConfigHelper.GetAutoSync(),
                Text = "Auto receive changes from web app"
            };
            autoSync_checkbox.CheckedChanged += (sender, e) => OnAutoSyncChanged();
            layout.AddRow(autoSync_checkbox);
            debug_checkbox = new CheckBox
            {
                Checked = RhinoHelper.PluginConfig.GetDebug(),
                Text = "Show debug information"
            };
            debug_checkbox.CheckedChanged += (sender, e) => OnDebugChanged();
            layout.AddRow(debug_checkbox);

            layout.AddRow(null);

            layout.AddRow(new Label { Style = zensavoLabel, Text = "Story Walls" });
            
            workWithStoryWalls_checkbox = new CheckBox { Visible = true, Checked = RhinoHelper.PluginConfig.GetWorkWithWalls() };
            workWithStoryWalls_checkbox.Text = "Work with story walls";
            workWithStoryWalls_checkbox.CheckedChanged += WorkWithWalls_checkbox_CheckedChanged;

            overwriteWalls_checkbox = new CheckBox { Visible = false, Checked = RhinoHelper.PluginConfig.GetOverwriteWalls() };
            overwriteWalls_checkbox.Text = "Overwrite existing walls";
            overwriteWalls_checkbox.CheckedChanged += OverwriteWalls_checkbox_CheckedChanged;

            layout.AddRow(workWithStoryWalls_checkbox);
            layout.AddRow(overwriteWalls_checkbox);

            layout.AddRow(null);

            layout.AddRow(new Label { Style = zensavoLabel, Text = "Windows" });
            
            workWithWindows_checkbox = new CheckBox { Visible = true, Checked = RhinoHelper.PluginConfig.GetWorkWithWindows() };
            workWithWindows_checkbox.Text = "Work with windows";
            workWithWindows_checkbox.CheckedChanged += WorkWithWindows_checkbox_CheckedChanged;
            layout.AddRow(workWithWindows_checkbox);
            
            layout.AddRow(null);
            superUserLabel = new Label { Text = "Super user", Style = zensavoLabel, Visible = false };
            layout.AddRow(superUserLabel);
            superUser_checkbox = new CheckBox { Visible = false, Checked = false, Text = "Super user access", ToolTip = "See all organizations and projects" };
            superUser_checkbox.CheckedChanged += (sender, e) => OnSuperUserChanged();
            layout.AddRow(superUser_checkbox);
            projectAccessLabel = new Label { Text = "Project Access", Visible = false };
            projectAccessTextBox = new TextBox { ToolTip = "Project id to load, empty for the normal project list", Visible = false };
            loadProject = new ZensavoEtoButton { Text = "Load Project", Width = 100, ToolTip = "Load project", Visible = false };
            loadProject.Click += LoadProject_Click;
            layout.AddRow(projectAccessLabel);
            layout.AddRow(projectAccessTextBox);
            layout.AddRow(loadProject);
            copyGeometryToZensavoJson = new ZensavoEtoButton { Text = "Copy Geometry", Width = 200, ToolTip = "Copy geometry to zensavo json", Visible = false };
            copyGeometryToZensavoJson.Click += CopyGeometryToZensavoJson_Click;
            layout.AddRow(copyGeometryToZensavoJson);
            layout.AddRow(null);
            layout.EndScrollable();
            return layout;
        }
        /// <summary>
        /// Converts the selected objects with GeometryHelper.ToZensavoGeometry, skipping those it
        /// returns null for, and puts the indented JSON array on the clipboard. Example: three
        /// selected objects of which one cannot be converted give a two-element array.
        /// </summary>
        void CopyGeometryToZensavoJson_Click(object sender, EventArgs e)
        {
            try
            {
                var selectedObjects = activeRhinoDoc.Objects.GetSelectedObjects(false, false);
                selectedObjects = selectedObjects.ToList();
                if (selectedObjects == null || selectedObjects.Count() == 0)
                {
                    UIThreadHelper.ShowInfo("No objects selected", "Copy Geometry");
                    return;
                }
                var geometries = new List<EvnoLio.Geometry.GeometryBase>();
                foreach (var rhinoObject in selectedObjects)
                {
                    var geom = GeometryHelper.ToZensavoGeometry(rhinoObject);
                    if (geom != null) geometries.Add(geom);
                }
                var json = JsonConvert.SerializeObject(geometries, Formatting.Indented);
                Clipboard.Instance.Text = json;
            }
            catch (Exception ex)
            {
                UIThreadHelper.ShowError("Failed to copy geometry to clipboard " + ex.Message, "Copy Failed");
                EvnoLio.Logging.CaptureException(ex);
            }
        }
        void OverwriteWalls_checkbox_CheckedChanged(object sender, EventArgs e)
        {
            if (overwriteWalls_checkbox.Checked.HasValue)
            {
                RhinoHelper.SetOverwriteWalls(overwriteWalls_checkbox.Checked.Value);
                _state.OverwriteWalls = overwriteWalls_checkbox.Checked.Value;
            }
        }
        /// <summary>
        /// Persists the flag, copies it into state and toggles the overwrite option. Checking it
        /// creates the story-wall upload layers only when a variant is loaded; unchecking it, or
        /// checking it with no variant, deletes the story-wall upload layer if one exists.
        /// </summary>
        void WorkWithWalls_checkbox_CheckedChanged(object sender, EventArgs e)
        {
            if (!workWithStoryWalls_checkbox.Checked.HasValue) return;
            RhinoHelper.SetWorkWithWalls(workWithStoryWalls_checkbox.Checked.Value);
            _state.WorkWithStoryWalls = workWithStoryWalls_checkbox.Checked.Value;
            overwriteWalls_checkbox.Visible = workWithStoryWalls_checkbox.Checked.Value;
            if (workWithStoryWalls_checkbox.Checked.Value && _state.Variant != null)
            {
                LayerHelper.CreateStoryWallUploadLayers(activeRhinoDoc, _state.LayerSettings, _state.OutputVariantData);
            }
            else
            {
                var uploadLayer = LayerHelper.FindLayerByFullPath(activeRhinoDoc, LayerHelper.storyWallsUploadFullPath);
                if (uploadLayer != null)
                    LayerHelper.DeleteLayer(activeRhinoDoc, uploadLayer);
            }
        }
        /// <summary>
        /// Same pattern as the story-wall handler, applied to the windows upload layer and without
        /// a dependent option.
        /// </summary>
        void WorkWithWindows_checkbox_CheckedChanged(object sender, EventArgs e)
        {
            if (!workWithWindows_checkbox.Checked.HasValue) return;
            RhinoHelper.SetWorkWithWindows(workWithWindows_checkbox.Checked.Value);
            _state.WorkWithWindows = workWithWindows_checkbox.Checked.Value;
            if (workWithWindows_checkbox.Checked.Value && _state.Variant != null)
            {
                LayerHelper.CreateWindowsUploadLayers(activeRhinoDoc, _state.LayerSettings, _state.OutputVariantData);
            }
            else
            {
                var uploadLayer = LayerHelper.FindLayerByFullPath(activeRhinoDoc, LayerHelper.windowsUploadFullPath);
                if (uploadLayer != null)
                    LayerHelper.DeleteLayer(activeRhinoDoc, uploadLayer);
            }
        }
        /// <summary>
        /// Called from InitializeComponent before _isUIInitialized is set, so the
        /// UpdateObjectStatusControl call at the end returns without writing text; the label and
        /// button captions are filled on the next status update.
        /// </summary>
        internal Control CreateObjectsLayout()
        {
            var objLayout = GetDefaultTabLayout();

            objectScopeLabel = new Label { Text = "Object Library", Style = zensavoLabel };
            objLayout.Add(objectScopeLabel, true);
            objectScopeComboBox = new ComboBox
            {
                ToolTip = "Choose object library scope"
            };
            objectScopeComboBox.SelectedValueChanged += OnObjectScopeChanged;
            objLayout.Add(objectScopeComboBox);

            objLayout.Add(new Label { Text = "Object", Style = zensavoLabel }, true);
            objectComboBox = new ComboBox
            {
                ToolTip = "Choose an object"
            };
            objectComboBox.SelectedValueChanged += OnObjectsDropdownChanged;
            objectComboBox.AutoComplete = true;
            var newPlanObjectButton = new Button
            {
                Width = 21,
                Height = 21,
                ToolTip = "New object",
                ImagePosition = ButtonImagePosition.Overlay,
                Image = Eto.Drawing.Icon.FromResource("Zensavo.EmbeddedResources.new_16x16.png").WithSize(16, 16),
                Visible = true
            };
            newPlanObjectButton.Click += OnObjectCreateNew;
            objLayout.AddRow(objectComboBox, newPlanObjectButton);

            objLayout.Add(objectProgressLabel = new Label
            {
                Style = zensavoLabel
            });

            // Left panel buttons
            objLayout.Add(objectSyncButton = new ZensavoEtoButton { Text = "Sync", Width = 100, ToolTip = "Sync geometry with Zensavo", Enabled = false });
            objectSyncButton.Click += OnObjectSyncButtonClick;

            objLayout.Add(unloadObjectButton = new ZensavoEtoButton { Text = "Unload", Width = 100, ToolTip = "Unload object", Enabled = false });
            unloadObjectButton.Click += OnUnloadObjectButtonClick;

            objLayout.AddSpace(true, true);
            UpdateObjectStatusControl();
            return objLayout;
        }
        /// <summary>
        /// Deletes the object layer tree and forgets the loaded object and its edits; clearing the
        /// dirty set and setting Synced puts the Object tab back to the Load prompt.
        /// </summary>
        private void OnUnloadObjectButtonClick(object sender, EventArgs e)
        {
            var objectLayer = LayerHelper.FindLayerByFullPath(activeRhinoDoc, LayerHelper.zensavoObjectsLayer);
            LayerHelper.DeleteLayer(activeRhinoDoc, objectLayer);
            objectDirtyLayers.Clear();
            objectSyncStatus = SyncStatus.Synced;
            currentPlanObject = null;
            objectComboBox.SelectedKey = null;
            UpdateObjectStatusControl();
            activeRhinoDoc.Views.Redraw();
            unloadObjectButton.Enabled = false;
        }
        /// <summary>
        /// Queries the latest release and collects the supported Rhino versions of its
        /// distributions into a sorted, comma-separated text. When the latest number equals the
        /// running version the About tab just shows it; otherwise the update button appears and, if
        /// versions were found, the label lists them beside the installed Rhino version. The About
        /// tab is marked only when the running version is known and differs. Failures hide the
        /// update button and are logged.
        /// </summary>
        public async Task CheckForNewPluginVersion()
        {
            try
            {
                var latestVersion = await CheckForUpdates.GetLatestVersion(CheckForUpdates.IncludePreRelease());
                string requiredRhinoVersion = "";
                string installedRhinoVersion = $"{RhinoApp.Version.Major}.{RhinoApp.Version.Minor}";
                if (latestVersion.Distributions.Count > 0)
                {
                    var supportedRhinoVersions = new HashSet<string>();
                    foreach (var dist in latestVersion.Distributions)
                    {
                        // RhinoVersionString format is "rh_7_14" and we want just "7.14"
                        supportedRhinoVersions.Add(dist.RhinoVersionString.Substring(2).Replace("_", "."));
                    }
                    var rhinoVersions = supportedRhinoVersions.ToList().OrderBy(x => x);
                    requiredRhinoVersion = string.Join(", ", rhinoVersions);
                }

                if (latestVersion.Number == CheckForUpdates.RunningVersion)
                    zensavoVersionLatest.Text = latestVersion.Number;
                else
                {
                    zensavoButtonUpdate.Visible = true;
                    zensavoButtonUpdate.Text = "Update to version " + latestVersion.Number;
                    if (requiredRhinoVersion != "")
                        zensavoVersionLatest.Text = $"Supported Rhino versions {requiredRhinoVersion}. You have {installedRhinoVersion}";
                }
                if (CheckForUpdates.RunningVersion != CheckForUpdates.Undetermined && CheckForUpdates.RunningVersion != latestVersion.Number)
                {
                    Application.Instance.Invoke(() => NewUpdateAvailable());
                }
                LogHelper.Debug("RunningVersion=" + CheckForUpdates.RunningVersion + " latestVersion=" + latestVersion.Number, "[Zensavo] ");
            }
            catch (Exception ex)
            {
                zensavoButtonUpdate.Visible = false;
                EvnoLio.Logging.CaptureException(ex);
                LogHelper.Debug("CheckForUpdates.UpdateLatestVersionLabel failed " + ex.Message, "[Zensavo] ");
            }
        }
        /// <summary>
        /// The star is appended only when missing, so repeated checks do not stack markers on the
        /// About tab title.
        /// </summary>
        void NewUpdateAvailable()
        {
            aboutPage.ToolTip = "New Version Available";
            if (!aboutPage.Text.EndsWith("*"))
                aboutPage.Text += "*";
            aboutPage.BackgroundColor = Color.FromArgb(255, 128, 128, 255);
        }
        /// <summary>
        /// Rebuilds the object list sorted by name with object ids as keys; a null list leaves the
        /// current items in place.
        /// </summary>
        private void UpdateObjectComboBox()
        {
            if (planObjects != null)
            {
                objectComboBox.Items.Clear();
                var orderedList = planObjects.OrderBy(ot => ot.Name).ToList();
                foreach (var planObject in orderedList)
                {
                    var listItem = new ListItem { Text = planObject.Name, Key = planObject.Id };
                    objectComboBox.Items.Add(listItem);
                }
            }
        }

        private string GetSelectedObjectOrgId()
        {
            return objectScopeComboBox?.SelectedKey;
        }

        private async void OnObjectScopeChanged(object sender, EventArgs e)
        {
            if (_isUpdatingObjectScope) return;
            await taskQueue.Enqueue(async () =>
            {
                await RefreshObjects();
            });
        }

        /// <summary>
        /// The Personal scope has the key "" and a missing selection counts the same; both use the
        /// FetchPlanObjects overload without an organization id.
        /// </summary>
        private async Task RefreshObjects()
        {
            string orgId = GetSelectedObjectOrgId();
            if (!string.IsNullOrEmpty(orgId))
                planObjects = await SyncHelper.FetchPlanObjects(orgId, "", RhinoHelper.PluginConfig);
            else
                planObjects = await SyncHelper.FetchPlanObjects("", RhinoHelper.PluginConfig);

            UpdateObjectComboBox();
        }

        /// <summary>
        /// Asks before discarding pending object edits, then shows the name dialog modally; Cancel
        /// or closing it without a result stops here. A failure while creating marks the object
        /// status Error, and the status text is refreshed either way.
        /// </summary>
        private async void OnObjectCreateNew(object sender, EventArgs e)
        {
            AnalyticsHelper.Track("object_create_new");
            if (objectDirtyLayers.Count > 0)
            {
                var dr = UIThreadHelper.ShowDialog("You have unsaved changes" + Environment.NewLine + "Are you sure you want to create a new object without saving?", "Unsaved Changes", MessageBoxButtons.YesNo, MessageBoxType.Information);
                if (dr != DialogResult.Yes) return;
            }
            CreateNewFurnitureObject createNewObjectDialog = new CreateNewFurnitureObject();
            createNewObjectDialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);

            if (createNewObjectDialog.DialogResult == DialogResult.Cancel || createNewObjectDialog.DialogResult == DialogResult.None) return;

            try
            {
                await CreateNewPlanObject(createNewObjectDialog.ObjectName);
                unloadObjectButton.Enabled = true;
            }
            catch (Exception ex)
            {
                objectSyncStatus = SyncStatus.Error;
                EvnoLio.Logging.CaptureException(ex);
                ShowError("Error creating new object", ex.Message);
                LogHelper.Debug(ex.StackTrace, "[Zensavo] ");
            }
            finally
            {
                UpdateObjectStatusControl();
            }
        }
        /// <summary>
        /// Prepares the object layers with IsWritingToRhino set so their events are ignored,
        /// creates the object remotely in the selected scope, adds it to the list and makes it the
        /// loaded object. If the current layer is outside the object layer tree, object_2d becomes
        /// the current layer, the layer UpdateWithLocalPlanObject reads the shape from.
        /// </summary>
        private async Task CreateNewPlanObject(string planObjectName)
        {
            _state.IsWritingToRhino = true;
            try
            {
                LayerHelper.PrepareZensavoObjectLayers(activeRhinoDoc, _state.LayerSettings);
            }
            catch (Exception ex)
            {
                EvnoLio.Logging.CaptureException(ex);
            }

            _state.IsWritingToRhino = false;
            activeRhinoDoc.Views.Redraw();
            string orgId = GetSelectedObjectOrgId();
            FurnitureObject planObject;
            if (!string.IsNullOrEmpty(orgId))
                planObject = await SyncHelper.CreateFurnitureObject(orgId, planObjectName, RhinoHelper.PluginConfig);
            else
                planObject = await SyncHelper.CreateFurnitureObject(planObjectName, RhinoHelper.PluginConfig);
            if (planObjects == null) planObjects = new List<FurnitureObject>();
            planObjects.Add(planObject);
            UpdateObjectComboBox();
            objectComboBox.SelectedKey = planObject.Id;
            currentPlanObject = planObject;
            objectSyncStatus = SyncStatus.Synced;

            Layer currentLayer = activeRhinoDoc.Layers.CurrentLayer;
            if (!currentLayer.FullPath.StartsWith(LayerHelper.zensavoObjectsLayer))
            {
                var object2dLayer = activeRhinoDoc.Layers.FindByFullPath("Zensavo_object::object_2d", RhinoMath.UnsetIntIndex);
                // FindByFullPath returns RhinoMath.UnsetIntIndex when the layer is missing, and
                // any real layer index compares greater than it.
                if (object2dLayer > RhinoMath.UnsetIntIndex)
                    activeRhinoDoc.Layers.SetCurrentLayerIndex(object2dLayer, true);
            }
        }
        /// <summary>
        /// Every change on an object layer counts, with none of the filtering MarkLayerDirty
        /// applies, and the Object tab status updates immediately.
        /// </summary>
        private void MarkObjectLayerDirty(Layer layer)
        {
            objectDirtyLayers.Add(layer.FullPath);
            objectSyncStatus = SyncStatus.NotSynced;
            UpdateObjectStatusControl();
        }
        /// <summary>
        /// Label priority: no selection, synced, a selection other than the loaded object where
        /// only the button caption changes, then unsynced edits. Example: with edits pending on
        /// object A and object B selected, the third branch applies and the button reads Load.
        /// </summary>
        private void UpdateObjectStatusControl()
        {
            Application.Instance.Invoke(() =>
            {
                if (!_isUIInitialized || objectComboBox == null || objectProgressLabel == null || objectSyncButton == null)
                    return;
                if (objectComboBox.SelectedKey == null)
                {
                    objectProgressLabel.Text = "Select object and click Load";
                    objectSyncButton.Text = "Load";
                }
                else if (objectSyncStatus == SyncStatus.Synced)
                {
                    objectProgressLabel.Text = "All synced with Zensavo!";
                    objectSyncButton.Text = "Load";
                }
                else if (currentPlanObject == null || !objectComboBox.SelectedKey.Equals(currentPlanObject.Id))
                {
                    objectSyncButton.Text = "Load";
                }
                else if (objectSyncStatus == SyncStatus.NotSynced)
                {
                    objectProgressLabel.Text = "There are changes to sync";
                    objectSyncButton.Text = "Sync";
                }
            });
        }
        private Layer GetObject2dLayer()
        {
            return LayerHelper.FindLayerByFullPath(activeRhinoDoc, "Zensavo_object::object_2d");
        }
        private Layer GetBoundsInnerLayer()
        {
            return LayerHelper.FindLayerByFullPath(activeRhinoDoc, "Zensavo_object::bounds_inner");
        }
        private Layer GetBoundsOuterLayer()
        {
            return LayerHelper.FindLayerByFullPath(activeRhinoDoc, "Zensavo_object::bounds_outer");
        }
        private DialogResult AskIfObjectSync()
        {
            return UIThreadHelper.ShowDialog(this, "Sync changes to " + currentPlanObject.Name + "?", "Sync Object",
                MessageBoxButtons.YesNoCancel,
                        MessageBoxType.Question, MessageBoxDefaultButton.Yes);
        }
        /// <summary>
        /// Measures the indented JSON of the whole object, written with GeometryBaseConverter, in
        /// UTF-8 bytes. Example: 120000 bytes is over the 100000 limit, so an error names both
        /// numbers and false is returned; exactly 100000 passes.
        /// </summary>
        private bool CheckObjectSize(FurnitureObject furnitureObject)
        {
            var serialized = JsonConvert.SerializeObject(furnitureObject, Formatting.Indented,
                                new GeometryBaseConverter());
            var serializedBytes = Encoding.UTF8.GetByteCount(serialized);
            if (serializedBytes > maxObjectSize)
            {
                UIThreadHelper.ShowError($"The geometry in the object_2d layer is to big({serializedBytes} of max {maxObjectSize} bytes). " +
                            "Please reduce the size of the geometry and try syncing again", "Geometry Too Large");
                return false;
            }
            return true;
        }
        /// <summary>
        /// One button loads and syncs. When another object is selected while the loaded one has
        /// edits, Yes uploads the loaded object first, No discards its edits and Cancel stops.
        /// Afterwards unsynced edits on the loaded object are uploaded; otherwise the selected
        /// object is loaded, which also happens right after a successful upload in the first step.
        /// </summary>
        private async void OnObjectSyncButtonClick(object sender, EventArgs e)
        {
            AnalyticsHelper.Track("objects_sync_button");
            if (objectComboBox.SelectedValue == null)
                return;

            if (currentPlanObject != null && objectComboBox.SelectedKey != currentPlanObject.Id)
            {
                if (objectDirtyLayers.Count > 0)
                {
                    var dr = AskIfObjectSync();
                    if (DialogResult.Yes == dr)
                    {
                        try
                        {
                            var zensavoLayer = LayerHelper.FindZensavoObjectLayer(activeRhinoDoc);
                            var newObject = UpdateWithLocalPlanObject(currentPlanObject);
                            if (CheckObjectGeometry(zensavoLayer, newObject))
                            {
                                currentPlanObject = newObject;
                                await SyncHelper.UploadFurnitureObject(currentPlanObject, RhinoHelper.PluginConfig);
                                objectSyncStatus = SyncStatus.Synced;
                                objectDirtyLayers.Clear();
                                UpdateObjectStatusControl();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Debug(ex.StackTrace, "[Zensavo] ");
                            EvnoLio.Logging.CaptureException(ex);
                            ShowError("Sync failed", ex.Message);
                        }
                    }
                    else if (DialogResult.No == dr)
                    {
                        objectSyncStatus = SyncStatus.Synced;
                        objectDirtyLayers.Clear();
                    }
                    else if (DialogResult.Cancel == dr)
                        return;
                }
            }
            if (objectSyncStatus == SyncStatus.NotSynced && currentPlanObject != null)
            {
                try
                {
                    var zensavoLayer = LayerHelper.FindZensavoObjectLayer(activeRhinoDoc);
                    var newObject = UpdateWithLocalPlanObject(currentPlanObject);
                    if (CheckObjectGeometry(zensavoLayer, newObject))
                    {
                        currentPlanObject = newObject;
                        await SyncHelper.UploadFurnitureObject(currentPlanObject, RhinoHelper.PluginConfig);
                        objectSyncStatus = SyncStatus.Synced;
                        objectDirtyLayers.Clear();
                        UpdateObjectStatusControl();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Debug(ex.StackTrace, "[Zensavo] ");
                    EvnoLio.Logging.CaptureException(ex);
                    ShowError("Sync failed", ex.Message);
                }
            }
            else
            {
                await LoadPlanObject(objectComboBox.SelectedKey);
                unloadObjectButton.Enabled = true;
            }
        }
        /// <summary>
        /// The checks short-circuit in order, so later ones, including the size serialization, run
        /// only when the earlier ones pass; the layer checks look only at object layers marked
        /// dirty.
        /// </summary>
        private bool CheckObjectGeometry(Layer zensavoLayer, FurnitureObject newObject)
        {
            return ValidGeometryHelper.CheckObject2dLayer(activeRhinoDoc)
                    && ValidGeometryHelper.CheckGeometry(activeRhinoDoc, objectDirtyLayers.ToArray(), ValidGeometryHelper.InvalidObjectGeometry, zensavoLayer)
                    && ValidGeometryHelper.PolylineCurveChecker(activeRhinoDoc, objectDirtyLayers.ToArray())
                    && CheckObjectSize(newObject);
        }
        /// <summary>
        /// Prepares the object layers, forgets earlier edits and fetches the object. Its 2D shape
        /// goes to object_2d and its bounds and accessibility bounds to bounds_inner and
        /// bounds_outer, all while IsWritingToRhino is set so these writes are not taken as edits.
        /// A missing object leaves currentPlanObject null and writes nothing.
        /// </summary>
        private async Task LoadPlanObject(string id)
        {
            _state.IsWritingToRhino = true;
            try
            {
                LayerHelper.PrepareZensavoObjectLayers(activeRhinoDoc, _state.LayerSettings);
            }
            catch (Exception ex)
            {
                EvnoLio.Logging.CaptureException(ex);
            }
            _state.IsWritingToRhino = false;
            objectDirtyLayers.Clear();
            currentPlanObject = await SyncHelper.FetchPlanObject(id, RhinoHelper.PluginConfig);
            if (currentPlanObject != null)
            {
                _state.IsWritingToRhino = true;
                try
                {
                    if (currentPlanObject.Shape2d != null)
                    {
                        var geoms = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(currentPlanObject.Shape2d, false);
                        if (geoms != null)
                        {
                            foreach (var geom in geoms)
                            {
                                RhinoHelper.WriteRhinoGeometryToLayer(
                                    activeRhinoDoc,
                                    geom,
                                    GetObject2dLayer());
                            }
                        }
                        else
                        {
                            RhinoHelper.WriteRhinoGeometryToLayer(
                                    activeRhinoDoc,
                                    geoms,
                                    GetObject2dLayer(), true);
                        }
                    }
                    // write bounds as polyline curves
                    if (currentPlanObject.Bounds != null && currentPlanObject.Bounds.Polylines != null)
                    {
                        foreach (var boundsPolyline in currentPlanObject.Bounds.Polylines)
                        {
                            RhinoHelper.WriteRhinoGeometryToLayer(activeRhinoDoc,
                                RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(boundsPolyline), GetBoundsInnerLayer(), true);
                        }
                    }
                    if (currentPlanObject.AccessibilityBounds != null && currentPlanObject.AccessibilityBounds.Polylines != null)
                    {
                        foreach (var boundsPolyline in currentPlanObject.AccessibilityBounds.Polylines)
                            RhinoHelper.WriteRhinoGeometryToLayer(activeRhinoDoc,
                                RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(boundsPolyline), GetBoundsOuterLayer(), true);
                    }

                    objectSyncStatus = SyncStatus.Synced;
                    UpdateObjectStatusControl();
                    activeRhinoDoc.Views.Redraw();
                }
                catch (Exception ex)
                {
                    EvnoLio.Logging.CaptureException(ex);
                }
                _state.IsWritingToRhino = false;
            }
        }
        private void EnableObjectSyncButton(bool enable)
        {
            objectSyncButton.Enabled = enable;
        }
        /// <summary>
        /// Enables the sync button once any object is selected and refreshes the caption, which
        /// reads Load unless the selection is the loaded object with pending edits.
        /// </summary>
        private void OnObjectsDropdownChanged(object sender, EventArgs e)
        {
            AnalyticsHelper.Track("objects_select");
            if (objectComboBox.SelectedValue == null ||
               objectComboBox.SelectedValue == currentPlanObject)
                return;
            EnableObjectSyncButton(true);
            UpdateObjectStatusControl();
        }
        private void OnFurnitureObjectChanged(object sender, RhinoObjectEventArgs e)
        {
            // Called when rhino objects change     
            Layer layer = activeRhinoDoc.Layers.FindIndex(e.TheObject.Attributes.LayerIndex);
            MarkObjectLayerDirty(layer);
        }
        /// <summary>
        /// A move between layers marks whichever side is an object layer, possibly both.
        /// </summary>
        private void FurnitureObjectLayerAttributesChanged(Layer oldLayer, Layer newLayer)
        {
            if (LayerHelper.IsFurnitureObjectLayer(oldLayer))
                MarkObjectLayerDirty(oldLayer);
            if (LayerHelper.IsFurnitureObjectLayer(newLayer))
                MarkObjectLayerDirty(newLayer);
        }
        /// <summary>
        /// Overwrites the given object in place from the three object layers and returns the same
        /// instance. For the shape, no objects give an empty list, while objects that convert to
        /// nothing leave the previous shape. For both bound layers only curve objects are read and
        /// only those converting to polylines are kept; with none, that bound is set to null.
        /// </summary>
        private FurnitureObject UpdateWithLocalPlanObject(FurnitureObject planObject)
        {
            // Update the current plan object with local geometry
            // Shape 2d
            var rhinoObjectsOnLayer = activeRhinoDoc.Objects.FindByLayer(GetObject2dLayer());
            if (rhinoObjectsOnLayer != null && rhinoObjectsOnLayer.Length > 0)
            {
                var zensavoGeoms = new List<EvnoLio.Geometry.GeometryBase>();
                foreach (var rhinoObject in rhinoObjectsOnLayer)
                {
                    zensavoGeoms.AddRange(GeometryHelper.ToZensavoGeometries(rhinoObject));
                }
                if (zensavoGeoms != null && zensavoGeoms.Count > 0)
                    planObject.Shape2d = zensavoGeoms;
            }
            else
            {
                planObject.Shape2d = new List<EvnoLio.Geometry.GeometryBase>();
            }

            // Bounds inner
            rhinoObjectsOnLayer = activeRhinoDoc.Objects.FindByLayer(GetBoundsInnerLayer()).OfType<CurveObject>().ToArray();
            if (rhinoObjectsOnLayer != null)
            {
                ValidGeometryHelper.CheckClosedCurve(activeRhinoDoc, rhinoObjectsOnLayer);
                var polylines = rhinoObjectsOnLayer
                        .Select(rhinoObject => GeometryHelper.ToZensavoGeometry(rhinoObject))
                        .OfType<EvnoLio.Geometry.Polyline>()
                        .ToList();
                if (polylines.Count > 0)
                {
                    if (planObject.Bounds == null)
                        planObject.Bounds = new EvnoLio.Geometry.Polygon();
                    planObject.Bounds.Polylines = polylines.ToArray();
                }
                else
                {
                    planObject.Bounds = null;
                }
            }
            else
            {
                planObject.Bounds = null;
            }

            // Bounds outer
            rhinoObjectsOnLayer = activeRhinoDoc.Objects.FindByLayer(GetBoundsOuterLayer()).OfType<CurveObject>().ToArray();
            if (rhinoObjectsOnLayer != null)
            {
                ValidGeometryHelper.CheckClosedCurve(activeRhinoDoc, rhinoObjectsOnLayer);
                var polylines = rhinoObjectsOnLayer
                     .Select(rhinoObject => GeometryHelper.ToZensavoGeometry(rhinoObject))
                     .OfType<EvnoLio.Geometry.Polyline>()
                     .ToList();
                if (polylines.Count > 0)
                {
                    if (planObject.AccessibilityBounds == null)
                        planObject.AccessibilityBounds = new EvnoLio.Geometry.Polygon();
                    planObject.AccessibilityBounds.Polylines = polylines.ToArray();
                }
                else
                {
                    planObject.AccessibilityBounds = null;
                }
            }
            else
            {
                planObject.AccessibilityBounds = null;
            }
            return planObject;
        }
        /// <summary>
        /// Drops the object list, edits and loaded object, deletes the layer found by name,
        /// refreshes the list through the queue and switches to the Object tab at index 1.
        /// </summary>
        private async void OnReloadObjectsClick(object sender, EventArgs e)
        {
            objectComboBox.Items.Clear();
            objectDirtyLayers.Clear();
            currentPlanObject = null;
            LayerHelper.DeleteLayer(activeRhinoDoc, activeRhinoDoc.Layers.FindName(LayerHelper.zensavoObjectsLayer));
            activeRhinoDoc.Views.Redraw();
            await taskQueue.Enqueue(async () =>
            {
                await RefreshObjects();
            }); // also refresh objects
            tabControl.SelectedIndex = 1;
        }

    }
}
