/*
 * Links a Rhino document to a chosen organisation, project and variant, and undoes that link.
 * Projects, organisations and variants are loaded through SyncHelper with the plugin config. The
 * selection handlers update the shared panel state, analytics and Sentry tags. Unlinking resets
 * the panel state and viewport overlay, writes null ids into the document and renames the Zensavo
 * layer, while the removing variant also deletes that layer and the building position definitions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvnoLio;
using Rhino;
using Rhino.DocObjects;

namespace Zensavo.Services
{
    public class ZensavoProjectService
    {
        private readonly RhinoDoc _rhinoDoc;
        private readonly ZensavoPanelState _state;
        /// <summary>
        /// Takes a title and a message, as the call in HandleProjectChange shows.
        /// </summary>
        private readonly Action<string, string> _showError;

        public ZensavoProjectService(RhinoDoc rhinoDoc, ZensavoPanelState state, Action<string, string> showError)
        {
            _rhinoDoc = rhinoDoc;
            _state = state;
            _showError = showError;
        }

        public async Task<List<Project>> FetchProjectsAsync(string organizationId)
        {
            return await SyncHelper.FetchProjects(organizationId, RhinoHelper.PluginConfig);
        }

        public async Task<List<Organization>> FetchOrganizationsAsync(ZensavoUser zensavoUser = null)
        {
            return await SyncHelper.GetOrganizations(RhinoHelper.PluginConfig, zensavoUser);
        }

        public List<Variant> FetchVariantsForProject(Project project)
        {
            if (project == null) return new List<Variant>();
            
            // The variant fetch runs on the thread pool and this caller blocks until it finishes;
            // Wait rethrows any failure wrapped in an AggregateException, which
            // HandleProjectChange catches.
            var task = Task.Run(() => SyncHelper.FetchVariants(project.Id, RhinoHelper.PluginConfig));
            task.Wait();
            return task.Result;
        }

        public List<Variant> HandleProjectChange(Project selectedProject)
        {
            // A null result means there is no new variant list to show: no project was given, the
            // same project is already selected, or fetching failed.
            if (selectedProject == null || _state.Project == selectedProject) return null;

            try
            {
                // The state is updated before fetching, so it keeps the new project even when the
                // variant fetch throws.
                _state.Project = selectedProject;
                AnalyticsHelper.Track("project_select", null);
                Logging.SetSentryTag("project", _state.Project?.Id);

                return FetchVariantsForProject(_state.Project);
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                _showError("Change project failed", e.Message);
                return null;
            }
        }

        public void HandleVariantChange(Variant selectedVariant)
        {
            try
            {
                AnalyticsHelper.CurrentVariantId = selectedVariant?.Id;
                AnalyticsHelper.Track("variant_select", null);

                if (selectedVariant != null)
                    Logging.SetSentryTag("variant", selectedVariant.Id);
                else
                    Logging.SetSentryTag("variant", "");
            }
            catch (Exception e)
            {
                // Failures here are only logged as a warning and are not shown to the user, unlike
                // a failed project change.
                Logging.CaptureWarning("Failed to set sentry tag for Variant: " + e.Message);
            }
        }

        public void UnlinkFile()
        {
            _state.Project = null;
            _state.Variant = null;
            // The overlay is marked unassigned, cleared and disabled before the redraw, so the
            // redraw shows no stale overlay.
            _state.ViewportOverlay.DataAssigned = false;
            _state.ViewportOverlay.Clear();
            _state.ViewportOverlay.Enabled = false;
            _state.SyncStatus = SyncStatus.NotSynced;
            
            _rhinoDoc.Views.Redraw();
            
            // Writing null clears the stored ids, whereas the Link methods skip null arguments.
            RhinoHelper.SetRhinoDocVariantId(_rhinoDoc, null);
            RhinoHelper.SetRhinoDocOrganizationId(_rhinoDoc, null);
            RhinoHelper.SetRhinoDocProjectId(_rhinoDoc, null);
            
            var layer = LayerHelper.FindZensavoLayer(_rhinoDoc);
            if (layer != null)
            {
                // The layer is kept and renamed with the current local date and time.
                layer.Name = "Zensavo Unlinked " + DateTime.Now.ToString();
            }
        }

        public void UnlinkFileAndRemoveData()
        {
            // The layer is looked up before UnlinkFile renames it, and that same layer object is
            // deleted afterwards.
            var zensavoLayer = LayerHelper.FindZensavoLayer(_rhinoDoc);
            UnlinkFile();
            LayerHelper.DeleteBuildingPositionDefinitions(_rhinoDoc);
            LayerHelper.DeleteLayer(_rhinoDoc, zensavoLayer);
            _rhinoDoc.Views.Redraw();
        }

        public void LinkFileToVariant(Variant variant, string organizationId)
        {
            // A null argument leaves the previously stored id unchanged.
            if (variant != null)
            {
                RhinoHelper.SetRhinoDocVariantId(_rhinoDoc, variant.Id);
            }
            if (organizationId != null)
            {
                RhinoHelper.SetRhinoDocOrganizationId(_rhinoDoc, organizationId);
            }
        }

        public void LinkFileToProject(Project project)
        {
            if (project != null)
            {
                RhinoHelper.SetRhinoDocProjectId(_rhinoDoc, project.Id);
            }
        }

        public int FindDefaultOrganizationIndex(List<Organization> organizations)
        {
            if (organizations == null || organizations.Count == 0) return -1;
            // The name match is exact and case-sensitive; for example, names A, Zensavo give 1,
            // and names A, B give 0.
            var zensavoOrgIndex = organizations.FindIndex(o => o.Name == "Zensavo");
            // Prefers the organisation named "Zensavo", else the first; -1 only for a null or empty
            // list.
            return zensavoOrgIndex >= 0 ? zensavoOrgIndex : 0;
        }
    }
}
