/*
 * Runs pre-sync checks on a Rhino document and decides whether its Zensavo geometry may be synced.
 * CheckGeometry is the entry point. It runs the checks in a fixed order and stops at the first one
 * that fails, usually after a dialog that can select the offending objects. Most checks run only
 * when their GeometryType is in the invalidGeometries array the caller passes, so InvalidGeometry
 * and InvalidObjectGeometry decide which checks apply. Objects are matched to layers by comparing
 * layer indices, which GetLayerIndex and GetZensavoLayerIndexes resolve from full-path strings.
 * CheckObject2dLayer, CheckClosedCurve, CheckObjectDefinitionsInsideZensavoLayers,
 * CheckForSplitBuildingMass and PolylineCurveChecker are also exposed for direct calls.
 */
using Eto.Forms;
using EvnoLio;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zensavo.SelectGeometryDialog;

namespace Zensavo
{
    /// <summary>
    /// Validates geometry before syncing to Zensavo
    /// Make sure geometry is not any of InvalidGeometries
    /// Make sure geometry is not only attributes (only for instance definitions) InvalidObjectGeometries
    /// Make sure geometry is in "allowed layers" for new object/new building
    /// Make sure buildings mass is closed
    /// Make sure boundaries is a closed curve
    /// </summary>
    public static class ValidGeometryHelper
    {
        /// <summary>
        /// Raw thresholds, never compared directly; the properties below pass each one through
        /// UnitHelper.GetMmValueInRhinoUnits on every read before it is compared with document
        /// coordinates.
        /// </summary>
        private static readonly double _heightWarning = 300_000;
        private static readonly double _shortWarning = 2_000;
        private static readonly double _tooFarFromOrigin = 1_000_000;
        private static readonly double _minimumBoxesDistance = 5_000;

        /// <summary>
        /// Lower bound for the tall-building warning in CheckGeometry; a height equal to this value
        /// already triggers it.
        /// </summary>
        public static double HeightWarning
        {
            get => UnitHelper.GetMmValueInRhinoUnits(_heightWarning);
        }
        /// <summary>
        /// Upper bound for the small-building warning; only heights strictly below it trigger, and
        /// only on the main Zensavo layer.
        /// </summary>
        public static double ShortWarning
        {
            get => UnitHelper.GetMmValueInRhinoUnits(_shortWarning);
        }
        /// <summary>
        /// Symmetric limit applied to each axis of each building-mass bounding box in
        /// CheckDistanceFromOrigin.
        /// </summary>
        public static double TooFarFromOrigin
        {
            get => UnitHelper.GetMmValueInRhinoUnits(_tooFarFromOrigin);
        }
        /// <summary>
        /// Largest 3D gap allowed between consecutive Z-sorted centroids for
        /// CheckForSplitBuildingMass to treat three masses as stacked storeys.
        /// </summary>
        public static double MinimumBoxesDistance
        {
            get => UnitHelper.GetMmValueInRhinoUnits(_minimumBoxesDistance);
        }
        /// <summary>
        /// Each member names one check that CheckGeometry can run. A gated check runs only when its
        /// member is in the array passed as invalidGeometries, and adding a member here does
        /// nothing until a check tests for it.
        /// </summary>
        public enum GeometryType
        {
            Blocks,
            Curves,
            Text,
            Points,
            BuildingMassMeshes,
            BuildingHeight,
            MeshFaces,
            FarFromOrigin,
            SplitBuildingMass,
            DuplicatedBuildingMass
        }

        /// <summary>
        /// Every member except Blocks, so block instances on the checked layers pass while every
        /// other gated check runs.
        /// </summary>
        public static GeometryType[] InvalidGeometry = new GeometryType[]{ GeometryType.Curves,
            GeometryType.Text,
            GeometryType.Points,
            GeometryType.BuildingMassMeshes,
            GeometryType.MeshFaces,
            GeometryType.BuildingHeight,
            GeometryType.FarFromOrigin,
            GeometryType.SplitBuildingMass,
            GeometryType.DuplicatedBuildingMass
        };

        /// <summary>
        /// With this set, the curve, building-mass, height, origin, mesh-face, split and duplicate
        /// checks are all skipped, and GetTallestBuildingHeight returns 0.
        /// </summary>
        public static GeometryType[] InvalidObjectGeometry = new GeometryType[]{ GeometryType.Blocks,
            GeometryType.Text,
            GeometryType.Points
        };

        /// <summary>
        /// PolylineCurveChecker keeps a caller's layer only if it equals one of these full paths
        /// exactly, character for character.
        /// </summary>
        public static string[] PolylineOnlyLayers = new string[]{"Zensavo_object::bounds_outer", "Zensavo_object::bounds_inner"};

        /// <summary>
        /// Returns true only when the object_2d layer exists and holds at least one object;
        /// otherwise it shows an information message and returns false. FindByFullPath returns its
        /// second argument, -1, when the path is not found.
        /// </summary>
        public static bool CheckObject2dLayer(RhinoDoc rhinodoc)
        {
            int index = rhinodoc.Layers.FindByFullPath("Zensavo_object::object_2d", -1);
            if (index < 0)
            {
                UIThreadHelper.ShowInfo("object_2d layer not found, nothing to sync", "Information");
                return false;
            }
            Layer layer = rhinodoc.Layers[index];
            RhinoObject[] objects = rhinodoc.Objects.FindByLayer(layer);

            if (objects.Count() == 0)
            {
                UIThreadHelper.ShowInfo("No geometry found in object_2d layer, sync stopped", "Information");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when every enabled check passes or the user accepts each warning. The
        /// far-from-origin, tall, small and parent-layer checks are warnings that the user can
        /// override with SyncWithIssues. From the block check through the mesh-face check, a
        /// failure always returns false. The split and duplicate checks stop only on Select or
        /// Cancel. Blocks, curves, text and points are looked for only on the full-path layers in
        /// the layers argument.
        /// </summary>
        public static bool CheckGeometry(RhinoDoc rhinoDoc, string[] layers, GeometryType[] invalidGeometries, Layer zensavoParentLayer)
        {
            // Equality compares the whole modifier set, so only Ctrl on its own skips the checks;
            // Ctrl+Shift runs them as usual. The skip comes before the parent-layer null check, so
            // confirming returns true even when that layer is missing.
            if (Keyboard.Modifiers == Keys.Control)
            {
                var res = UIThreadHelper.ShowDialog("Are you sure you wan't to sync without checking the geometry?", "Sync Without Checking", MessageBoxButtons.YesNo, MessageBoxType.Warning);
                if (res == DialogResult.Yes)
                {
                    return true;
                }
                return false;
            }

            // Tested before any other check, because the small-building condition reads its Name
            // and the parent-layer check passes it to FindByLayer.
            if (zensavoParentLayer == null)
            {
                UIThreadHelper.ShowInfo("Zensavo layer is missing, nothing to sync", "Sync");
                return false;
            }

            var hasTooFarObjects = CheckDistanceFromOrigin(rhinoDoc, invalidGeometries);
            if(hasTooFarObjects)
            {
                var tooFarRes = GeometryIssuesDialog.Show("You have geometry that is really far away from origin. This will cause problems with geometric calculations, would you like to upload anyway", "Far from origin");
                if (tooFarRes != GeometryIssuesDialog.GeometryIssuesDialogButtons.SyncWithIssues)
                {
                    return false;
                }
            }
            // One value feeds both height warnings: 0 when the height check is off, -1 when there
            // is no building mass layer or nothing on it, and otherwise the largest Z extent.
            var tallestBuildingHeight = GetTallestBuildingHeight(rhinoDoc, invalidGeometries);
            // Example: if HeightWarning resolves to 300 and a mass spans Z 0 to 320, the extent
            // 320 is at least 300 and the tall-building dialog appears.
            if (tallestBuildingHeight >= HeightWarning) 
            {
                var warnRes = GeometryIssuesDialog.Show("You have a building that is " + UnitHelper.FormatHeight(tallestBuildingHeight, 1) + " upload anyway?", "Tall building");
                if (warnRes != GeometryIssuesDialog.GeometryIssuesDialogButtons.SyncWithIssues)
                {
                    return false;
                }
            }

            // A height of -1 means there is no building mass layer or no mass on it. A height of 0
            // means the height check is disabled. A disabled check therefore still triggers the
            // small-building warning on the main Zensavo layer.
            if (zensavoParentLayer.Name == LayerHelper.zensavoLayerName && tallestBuildingHeight < ShortWarning && tallestBuildingHeight > -1)
            {
                var warnRes2 = GeometryIssuesDialog.Show("You have a building that is really small " + UnitHelper.FormatHeight(tallestBuildingHeight, 2) + ", do you want to upload anyway?", "Small building");
                if (warnRes2 != GeometryIssuesDialog.GeometryIssuesDialogButtons.SyncWithIssues)
                {
                    return false;
                }
            }

            // Only objects assigned to the parent layer itself count; objects on its sublayers do
            // not trigger this warning.
            if(CheckForGeometryInZensavoParentLayer(rhinoDoc, zensavoParentLayer))
            {
                var warnRes = GeometryIssuesDialog.Show("You have Geometry in the Zensavo Parent layer that will be deleted when you sync, Sync anyway?", "Geometry in Zensavo Parent Layer");
                if (warnRes != GeometryIssuesDialog.GeometryIssuesDialogButtons.SyncWithIssues)
                {
                    return false;
                }
            }

            // The Select option only highlights the offending objects so the user can fix them;
            // false is returned whatever the user picks.
            if (!CheckBlocks(rhinoDoc, layers, invalidGeometries))
            {
                var dialog = SelectGeometryDialog.ForGeometryType("Blocks");
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if(dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectAllBlocks(rhinoDoc, layers);
                }
                return false;
            }
            if (!CheckCurves(rhinoDoc, layers, invalidGeometries))
            {
                var dialog = SelectGeometryDialog.ForGeometryType("Curves");
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectAllCurves(rhinoDoc, layers);
                }
                return false;
            }
            if (!CheckText(rhinoDoc, layers, invalidGeometries))
            {
                var dialog = SelectGeometryDialog.ForGeometryType("Text");
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectAllText(rhinoDoc, layers);
                }
                return false;
            }
            if (!CheckPoints(rhinoDoc, layers, invalidGeometries))
            {
                var dialog = SelectGeometryDialog.ForGeometryType("Points");
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectAllPoints(rhinoDoc, layers);
                }
                return false;
            }
            // Not gated by invalidGeometries, so this runs for every check set.
            var illegalObjectDefinitions = CheckObjectDefinitionsInsideZensavoLayers(rhinoDoc);
            if (illegalObjectDefinitions.Count > 0)
            {
                // Names are appended as "name, " until the text passes 200 characters, then "and
                // more" is added. Example: definitions A and B give "A, B, ", which TrimEnd turns
                // into "A, B"; a cut-off list ends "…, and more" and is left as is.
                string ans = "";
                foreach (var item in illegalObjectDefinitions)
                {
                    if (ans.Length > 200)
                    {
                        ans += "and more";
                        break;
                    }
                    ans += item.Name + ", ";
                }
                ans = ans.TrimEnd(',', ' ');
                var dialog = new SelectGeometryDialog("The BlockDefinitions " + ans + " Have geometries in Layers that are both inside and outside of Zensavo layers.\nThe geometry in the layers needs to be completly in Zensavo layers if you want to Sync it to the web\nWhat would you like to do?", "Select Geometry", false, "Block Definition outside Zensavo layers", 500, 270);
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectAllInstanceObjects(illegalObjectDefinitions);
                }
                return false;
            }
            // Reuses the list for a second ungated check: definitions whose own objects on Zensavo
            // sublayers are PolyCurves, points or text.
            illegalObjectDefinitions = CheckObjectDefinitionsValidGeometries(rhinoDoc);
            if (illegalObjectDefinitions.Count > 0)
            {
                var dialog = SelectGeometryDialog.ForGeometryType("Curves, Text or Points");
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectAllInstanceObjects(illegalObjectDefinitions);
                }
                return false;
            }
            var invalidMeshes = CheckBuildingMassMeshes(rhinoDoc, invalidGeometries);
            if(invalidMeshes.Count > 0)
            {
                var dialog = SelectGeometryDialog.ForGeometryType("Invalid Meshes");
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectRhinoObjects(rhinoDoc, invalidMeshes);
                }
                return false;
            }
            // CheckMeshFaces shows its own dialog and does its own face selection, so nothing is
            // shown here.
            if(!CheckMeshFaces(rhinoDoc, invalidGeometries))
            {
                return false;
            }
            // Select and Cancel stop the sync. Any other dialog result falls through to the
            // duplicate check, which lets the user continue with split masses.
            var splitBuildingMass = CheckForSplitBuildingMass(rhinoDoc, invalidGeometries);
            if (splitBuildingMass.Count > 0)
            {
                var dialog = new SelectGeometryDialog("It looks like your building mass is split into separate stories. Zensavo needs your building mass to be modeled as a single volume.", "Select Geometry", true, null, 400, 185);
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectRhinoObjects(rhinoDoc, splitBuildingMass);
                    return false;
                }
                else if (dialog.Result == SelectGeometryDialogButtons.Cancel)
                {
                    return false;
                }
            }
            
            // Same three-way handling as the split-mass dialog: only Select or Cancel stop the
            // sync.
            var duplicatedBuildingMasses = CheckForDuplicatedBuildingMass(rhinoDoc, invalidGeometries);
            if (duplicatedBuildingMasses.Count > 0)
            {
                var dialog = new SelectGeometryDialog("It looks like you have duplicated or overlapping building masses. This can cause issues when trying to sync with Zensavo", "Select Geometry", true, null, 400, 185);
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    SelectRhinoObjects(rhinoDoc, duplicatedBuildingMasses);
                    return false;
                }
                else if (dialog.Result == SelectGeometryDialogButtons.Cancel)
                {
                    return false;
                }
            }

            // Reached only when every enabled check passed or each warning was accepted.
            return true;
        }

        /// <summary>
        /// Compares every pair of BrepObjects on the exact "Zensavo::building mass" layer; objects
        /// on its sublayers, and meshes or other object types, are not compared. The pass is
        /// quadratic. Each duplicate pair is found twice, once as (A, B) and once as (B, A), and
        /// both objects are added each time, so one pair gives four entries. The log therefore
        /// counts Distinct objects. The IsDuplicate tolerance, 0.001, is in document units.
        /// </summary>
        private static List<RhinoObject> CheckForDuplicatedBuildingMass(RhinoDoc rhinoDoc, GeometryType[] invalidGeometries)
        {
            List<RhinoObject> duplicatedBM = new List<RhinoObject>();
            if (!invalidGeometries.Contains(GeometryType.DuplicatedBuildingMass))
                return duplicatedBM;

            var buildingMassLayerIndex = rhinoDoc.Layers.FindByFullPath("Zensavo::building mass", -1);
            var all = new List<RhinoObject>();
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Attributes.LayerIndex == buildingMassLayerIndex)
                {
                    all.Add(rObj);
                }
            }
            foreach (var bldgMass in all)
            {
                if (bldgMass is BrepObject brep)
                {
                    var massBrep = brep.Geometry as Brep;
                    foreach (var bm in all)
                    {
                        if (bm is BrepObject brepB)
                        {
                            var otherBrep = brepB.Geometry as Brep;
                            if(massBrep != otherBrep)
                            if (massBrep.IsDuplicate(otherBrep, 0.001))
                            {
                                duplicatedBM.Add(bldgMass); duplicatedBM.Add(bm);
                            }
                        }
                    }
                }
            }

            if(duplicatedBM.Count > 0)
            {
                Logging.CaptureWarningWithContext("Duplicated building mass found", null, new Dictionary<string, dynamic>
                {
                    {"duplicated_object_count", duplicatedBM.Distinct().Count()}
                });
            }

            return duplicatedBM;
        }

        /// <summary>
        /// Detects a mass modelled as stacked storeys. It takes the area centroid of each Brep on
        /// the mass layer, sorts the centroids by Z, and returns the first three consecutive ones
        /// that each lie within MinimumBoxesDistance of the next. Example: three boxes 3000 tall
        /// stacked at one XY location have centroids at Z 1500, 4500 and 7500. The gaps are 3000,
        /// which is at most 5000 (if the threshold resolves to 5000), so all three are returned.
        /// Two stacked storeys alone are never flagged.
        /// </summary>
        public static List<RhinoObject> CheckForSplitBuildingMass(RhinoDoc rhinoDoc, GeometryType[] invalidGeometries)
        {
            List<RhinoObject> splitMasses = new List<RhinoObject>();
            if (!invalidGeometries.Contains(GeometryType.SplitBuildingMass))
                return splitMasses;

            var buildingMassLayerIndex = rhinoDoc.Layers.FindByFullPath("Zensavo::building mass", -1);
            var all = new List<RhinoObject>();
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Attributes.LayerIndex == buildingMassLayerIndex)
                {
                    all.Add(rObj);
                }
            }

            List<Point3d> listpoints = new List<Point3d>();
            // Maps each centroid back to its object. If two masses share an identical centroid,
            // the later one replaces the earlier here while listpoints keeps both, so a returned
            // triple can name the same object twice.
            Dictionary<Point3d, RhinoObject> ptDictionary = new Dictionary<Point3d, RhinoObject>();
            foreach (var bldgMass in all)
            {
                if (bldgMass is BrepObject brep)
                {
                    var bm = brep.Geometry as Brep;
                    var massProp = AreaMassProperties.Compute(bm);
                    // Compute gives null when the area properties cannot be computed; such masses
                    // are left out of the centroid list.
                    if (massProp is null) continue;
                    var centroid = massProp.Centroid;
                    listpoints.Add(centroid);
                    if (!ptDictionary.ContainsKey(centroid)) ptDictionary.Add(centroid, bldgMass);
                    else
                        ptDictionary[centroid] = bldgMass;
                }
            }
            var sortedPts = listpoints.OrderBy(p => p.Z).ToList();

            // At least three centroids are needed to form a triple.
            if (sortedPts.Count() <= 2)
            {
                return splitMasses;
            }

            // The bound Count - 2 keeps i + 2 inside the list. Sorting uses Z only, but DistanceTo
            // measures full 3D distance, so masses that are neighbours in Z but far apart in XY do
            // not match.
            for (var i = 0; i < sortedPts.Count() - 2; i++)
            {
                var st = sortedPts[i];
                var mid = sortedPts[i + 1];
                var end = sortedPts[i + 2];
                if (st.DistanceTo(mid) <= MinimumBoxesDistance && mid.DistanceTo(end) <= MinimumBoxesDistance)
                {
                    splitMasses.Add(ptDictionary[st]);
                    splitMasses.Add(ptDictionary[mid]);
                    splitMasses.Add(ptDictionary[end]);
                    return splitMasses;
                }
            }

            return splitMasses;
        }

        /// <summary>
        /// Returns true as soon as any valid bounding box of an object on the building mass layer
        /// leaves the limit on any axis, in either direction. Example: with a limit of 1,000,000, a
        /// mass whose Max.X is 1,200,000 stops the scan and returns true. The result is false when
        /// the check is off or the layer is missing.
        /// </summary>
        private static bool CheckDistanceFromOrigin(RhinoDoc rhinoDoc, GeometryType[] invalidGeometries)
        {
            if (!invalidGeometries.Contains(GeometryType.FarFromOrigin))
                return false;

            var buildingsMassLayer = rhinoDoc.Layers.FindByFullPath("Zensavo::building mass", -1);
            if (buildingsMassLayer == -1)
                return false;

            bool found = false;
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Attributes.LayerIndex == buildingsMassLayer)
                {
                    BoundingBox bb = rObj.Geometry.GetBoundingBox(true);
                    if (bb.IsValid)
                    {
                        // The box must stay within plus or minus TooFarFromOrigin on each axis. In
                        // millimetres that means one kilometre.
                        if (bb.Max.X > TooFarFromOrigin || bb.Max.Y > TooFarFromOrigin || bb.Max.Z > TooFarFromOrigin)
                            found = true;
                        if (found)
                        {
                            break;
                        }
                        if (bb.Min.X < -TooFarFromOrigin || bb.Min.Y < -TooFarFromOrigin || bb.Min.Z < -TooFarFromOrigin)
                            found = true;
                        if (found)
                        {
                            break;
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// FindByLayer is given the parent Layer object, so only objects assigned to that layer are
        /// counted.
        /// </summary>
        private static bool CheckForGeometryInZensavoParentLayer(RhinoDoc rhinoDoc, Layer zensavoParentLayer)
        {
            var objectsInLayer = rhinoDoc.Objects.FindByLayer(zensavoParentLayer);

            return objectsInLayer.Length > 0;
        }

        /// <summary>
        /// For each mesh on any Zensavo sublayer, a face is flagged when two of its corners have
        /// the same vertex coordinates. Coordinates are compared, not vertex indices, so two
        /// separate vertices at the same point still count. The first mesh with flagged faces ends
        /// the scan: the user is asked, the faces are selected and logged, and false is returned.
        /// Cancel also returns false. The result is true only when no mesh has such faces.
        /// </summary>
        private static bool CheckMeshFaces(RhinoDoc rhinoDoc, GeometryType[] invalidGeometries)
        {
            if (!invalidGeometries.Contains(GeometryType.MeshFaces))
                return true;

            var zensavoLayersInRhino = GetZensavoLayerIndexes(rhinoDoc);
            foreach (RhinoObject rhinoObject in rhinoDoc.Objects)
            {
                if (zensavoLayersInRhino.Contains(rhinoObject.Attributes.LayerIndex) && rhinoObject.Geometry is Mesh mesh)
                {
                    // One set is reused and cleared for each face; it holds the coordinates of the
                    // corners seen so far on that face.
                    var pointSet = new HashSet<Point3f>();
                    var malformedMeshFaces = new List<int>(); // Store indices of malformed faces
                    int faceIndex = -1; // Track face index

                    foreach (var face in mesh.Faces)
                    {
                        faceIndex++;
                        pointSet.Clear(); // Reset the set for each face
                        pointSet.Add(mesh.Vertices[face.A]);

                        // Example: if corners A and B are both at (0,0,0), B is already in the
                        // set, so the face is recorded and its remaining corners are skipped.
                        if (!pointSet.Contains(mesh.Vertices[face.B]))
                            pointSet.Add(mesh.Vertices[face.B]);
                        else
                        {
                            malformedMeshFaces.Add(faceIndex);
                            continue; // Move to next face if malformed
                        }

                        if (!pointSet.Contains(mesh.Vertices[face.C]))
                            pointSet.Add(mesh.Vertices[face.C]);
                        else
                        {
                            malformedMeshFaces.Add(faceIndex);
                            continue; // Move to next face if malformed
                        }

                        // RhinoCommon stores a triangle with D equal to C, so D is tested only for
                        // quads; otherwise every triangle would be flagged.
                        if (face.IsQuad)
                        {
                            if (!pointSet.Contains(mesh.Vertices[face.D]))
                                pointSet.Add(mesh.Vertices[face.D]);
                            else
                            {
                                malformedMeshFaces.Add(faceIndex);
                            }
                        }
                    }

                    if (malformedMeshFaces.Count > 0)
                    {
                        var res = UIThreadHelper.ShowDialog("A mesh with faces containing duplicated points was found\n Do you want to select the invalid Mesh Faces?", "Invalid Mesh", MessageBoxButtons.OKCancel, MessageBoxType.Information);
                        if (res != DialogResult.Ok)
                        {
                            return false;
                        }
                        
                        foreach (var meshFace in malformedMeshFaces)
                        {
                            // Each recorded position in mesh.Faces becomes a mesh-face component
                            // index, so the user can delete the selected faces as the log message
                            // says.
                            ComponentIndex ci = new ComponentIndex(ComponentIndexType.MeshFace, meshFace);
                            rhinoObject.SelectSubObject(ci, true, true);
                        }
                        
                        LogHelper.Info(malformedMeshFaces.Count + " Meshface(s) selected, press Delete to remove", "[Zensavo] ");

                        rhinoDoc.Views.Redraw();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Height is the Z extent of each object's bounding box, not its top elevation. Example:
        /// masses spanning Z 0 to 12000 and Z 5000 to 8000 give 12000; a mass floating from Z 5000
        /// to 8000 on its own gives 3000. Because maxHeight starts at -1, a layer with no objects
        /// returns -1.
        /// </summary>
        private static double GetTallestBuildingHeight(RhinoDoc rhinoDoc, GeometryType[] invalidGeometries)
        {
            if (!invalidGeometries.Contains(GeometryType.BuildingHeight))
                return 0;

            var buildingsMassLayer = rhinoDoc.Layers.FindByFullPath("Zensavo::building mass", -1);
            if (buildingsMassLayer == -1)
                return -1;

            double maxHeight = -1;
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Attributes.LayerIndex == buildingsMassLayer)
                {
                    BoundingBox bb = rObj.Geometry.GetBoundingBox(true);
                    if (maxHeight < (bb.Max.Z - bb.Min.Z))
                        maxHeight = (bb.Max.Z - bb.Min.Z);
                }
            }

            return maxHeight;
        }

        /// <summary>
        /// Inspects the objects stored inside each live definition, not its instances. Only
        /// PolyCurve geometry is rejected among curves; line, polyline and NURBS curves pass. The
        /// definition is added once for each matching object, so it can appear several times.
        /// </summary>
        static List<InstanceDefinition> CheckObjectDefinitionsValidGeometries(RhinoDoc rhinoDoc)
        {
            var zensavoLayersInRhino = GetZensavoLayerIndexes(rhinoDoc);
            List<InstanceDefinition> illegalDefinitions = new List<InstanceDefinition>();
            foreach (InstanceDefinition def in rhinoDoc.InstanceDefinitions)
            {
                if (def.IsDeleted) { continue; }
                foreach (var item in def.GetObjects())
                {
                    if (zensavoLayersInRhino.Contains(item.Attributes.LayerIndex))
                    {
                        if (item.Geometry is PolyCurve || item is PointObject || item.Geometry is TextEntity)
                        {
                            illegalDefinitions.Add(def);
                        }
                    }
                }
            }
            return illegalDefinitions;
        }

        /// <summary>
        /// Clears the selection and then selects each given object by Id. The redraw acts on the
        /// active document's views.
        /// </summary>
        private static void SelectRhinoObjects(RhinoDoc rhinoDoc, List<RhinoObject> invalidObjects)
        {
            rhinoDoc.Objects.UnselectAll();
            foreach (RhinoObject rhinoObject in invalidObjects)
            {
                rhinoDoc.Objects.Select(rhinoObject.Id);
            }
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Only the exact building mass layer is examined. A mesh must be closed and valid, and a
        /// Brep or Extrusion must be valid and solid. Other geometry types on the layer are not
        /// checked.
        /// </summary>
        private static List<RhinoObject> CheckBuildingMassMeshes(RhinoDoc rhinoDoc, GeometryType[] invalidGeometries)
        {
            List<RhinoObject> invalidObjects = new List<RhinoObject>();
            if (!invalidGeometries.Contains(GeometryType.BuildingMassMeshes))
                return invalidObjects;

            // A one-element path array, so the shared GetLayerIndex lookup can resolve it.
            var layers = new string[] { "Zensavo::building mass" };
            var buildingsMassLayerList = GetLayerIndex(rhinoDoc, layers);
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Geometry is Mesh mesh && buildingsMassLayerList.Contains(rObj.Attributes.LayerIndex))
                {
                    if (!mesh.IsClosed || !mesh.IsValid)
                        invalidObjects.Add(rObj);
                }
                else if (rObj.Geometry is Brep brep && buildingsMassLayerList.Contains(rObj.Attributes.LayerIndex))
                {
                    if (!brep.IsValid || !brep.IsSolid)
                        invalidObjects.Add(rObj);
                }
                else if (rObj.Geometry is Extrusion extrusion && buildingsMassLayerList.Contains(rObj.Attributes.LayerIndex))
                {
                    if (!extrusion.IsValid || !extrusion.IsSolid)
                        invalidObjects.Add(rObj);
                }
            }
            return invalidObjects;
        }

        /// <summary>
        /// Adds to the current selection without clearing it first, and redraws the active
        /// document's views.
        /// </summary>
        private static void SelectAllInstanceObjects(List<InstanceDefinition> illegalDefinitions)
        {
            foreach (var illegal in illegalDefinitions)
            {
                foreach (InstanceObject illegalInstance in illegal.GetReferences(1)) // only top parent instances
                {
                    illegalInstance.Select(true);
                }
            }
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Reports failure by throwing instead of returning a value. The first open PolylineCurve
        /// found is selected, the views are redrawn, and an ApplicationException is thrown, so the
        /// caller must catch it. Closed polylines and every other curve type pass without comment.
        /// </summary>
        public static void CheckClosedCurve(Rhino.RhinoDoc rhinoDoc, Rhino.DocObjects.RhinoObject[] rhinoObjects)
        {
            foreach (var rhinoObject in rhinoObjects)
            {
                if (rhinoObject is Rhino.DocObjects.CurveObject curveObject
                    && curveObject.Geometry is Rhino.Geometry.PolylineCurve polyLineCrv && polyLineCrv.IsClosed == false)
                {
                    rhinoDoc.Objects.Select(rhinoObject.Id);
                    rhinoDoc.Views.Redraw();
                    throw new ApplicationException("bounds is not a closed curve");
                }
            }
        }

        private static void SelectAllPoints(RhinoDoc rhinoDoc, string[] layers)
        {
            rhinoDoc.Objects.UnselectAll();
            var layerIndex = GetLayerIndex(rhinoDoc, layers);
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj is PointObject && layerIndex.Contains(rObj.Attributes.LayerIndex))
                    rhinoDoc.Objects.Select(rObj.Id);
            }
            rhinoDoc.Views.Redraw();
        }

        /// <summary>
        /// Points are allowed on the custom geometry and stairwell attractor layers. Returns false
        /// at the first point object on any other checked layer.
        /// </summary>
        private static bool CheckPoints(RhinoDoc rhinoDoc, string[] layers, GeometryType[] invalidGeometries)
        {
            if (!invalidGeometries.Contains(GeometryType.Points))
                return true;

            var layersToCheck = new List<string>();
            foreach (var layer in layers)
            {
                if (layer == "Zensavo::custom geometry" || layer == "Zensavo::building mass::stairwell attractor")
                    continue;
                layersToCheck.Add(layer);
            }
            var layerIndex = GetLayerIndex(rhinoDoc, layersToCheck.ToArray());
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj is PointObject &&
                    layerIndex.Contains(rObj.Attributes.LayerIndex))
                    return false;
            }
            return true;
        }

        private static void SelectAllText(RhinoDoc rhinoDoc, string[] layers)
        {
            rhinoDoc.Objects.UnselectAll();
            var layerIndex = GetLayerIndex(rhinoDoc, layers);
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Geometry is TextEntity && layerIndex.Contains(rObj.Attributes.LayerIndex))
                    rhinoDoc.Objects.Select(rObj.Id);
            }
            rhinoDoc.Views.Redraw();
        }

        /// <summary>
        /// Returns false at the first text entity on any checked layer; it does not count them.
        /// </summary>
        private static bool CheckText(RhinoDoc rhinoDoc, string[] layers, GeometryType[] invalidGeometries)
        {
            if (!invalidGeometries.Contains(GeometryType.Text))
                return true;

            var layerIndex = GetLayerIndex(rhinoDoc, layers);
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Geometry is TextEntity &&
                    layerIndex.Contains(rObj.Attributes.LayerIndex))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same filter as CheckCurves, PolyCurve geometry outside the site boundary
        /// layers, so exactly the objects that failed the check are selected.
        /// </summary>
        private static void SelectAllCurves(RhinoDoc rhinoDoc, string[] layers)
        {
            rhinoDoc.Objects.UnselectAll();
            var layerIndex = GetLayerIndex(rhinoDoc, WithoutSiteBoundary(layers));
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Geometry is PolyCurve && layerIndex.Contains(rObj.Attributes.LayerIndex))
                    rhinoDoc.Objects.Select(rObj.Id);
            }
            rhinoDoc.Views.Redraw();
        }

        // Curves are allowed in Site Boundary layer
        private static string[] WithoutSiteBoundary(string[] layers)
        {
            // A prefix match, so every sublayer under the site boundary path is dropped as well as
            // the layer itself.
            return layers.Where(layerName => !layerName.StartsWith(LayerHelper.siteBoundaryFullPath)).ToArray();
        }

        /// <summary>
        /// Only PolyCurve geometry fails this check. Before returning false it logs the layer path
        /// and the geometry as JSON. Any exception from that logging is swallowed, so a logging
        /// failure never changes the result.
        /// </summary>
        private static bool CheckCurves(RhinoDoc rhinoDoc, string[] layers, GeometryType[] invalidGeometries)
        {
            if (!invalidGeometries.Contains(GeometryType.Curves))
                return true;

            var layerIndex = GetLayerIndex(rhinoDoc, WithoutSiteBoundary(layers));
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Geometry is PolyCurve &&
                    layerIndex.Contains(rObj.Attributes.LayerIndex))
                {
                    try
                    {
                        var layFullPath = rhinoDoc.Layers[rObj.Attributes.LayerIndex].FullPath;
                        Logging.CaptureWarning($"User tried to upload PolyCurve {layFullPath}\r\n{rObj.Geometry.ToJSON(new SerializationOptions())}");
                    }
                    catch (Exception e)
                    {

                    }

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Used when a block has geomery outside of zensavo layers and geometry within zensavo layers or in different zensavo layers
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <returns>List of InstanceDefinitons that are illegal</returns>
        public static List<InstanceDefinition> CheckObjectDefinitionsInsideZensavoLayers(RhinoDoc rhinoDoc)
        {
            var zensavoLayersInRhino = GetZensavoLayerIndexes(rhinoDoc);
            List<InstanceDefinition> illegalDefinitions = new List<InstanceDefinition>();
            foreach (InstanceDefinition def in rhinoDoc.InstanceDefinitions)
            {
                if (def.IsDeleted) { continue; }
                bool zensavoLayerObject = false;
                bool outsideZensavoLayerObject = false;
                // Block instances placed both inside and outside Zensavo layers make the definition
                // illegal, just as mixed contents do.
                foreach (var item in def.GetReferences(0))
                {
                    if (zensavoLayersInRhino.Contains(item.Attributes.LayerIndex))
                        zensavoLayerObject = true;
                    else
                        outsideZensavoLayerObject = true;
                }
                foreach (var item in def.GetObjects())
                {
                    if (zensavoLayersInRhino.Contains(item.Attributes.LayerIndex))
                        zensavoLayerObject = true;
                    else
                        outsideZensavoLayerObject = true;
                    if (item is InstanceObject objNested) // heavy recursive
                    {
                        illegalDefinitions.AddRange(CheckDefinitionInsideZensavoLayersRecursively(objNested, zensavoLayersInRhino));
                    }
                }
                if (zensavoLayerObject && outsideZensavoLayerObject)
                {
                    illegalDefinitions.Add(def);
                }
            }
            return illegalDefinitions;
        }

        /// <summary>
        /// Walks the sub-objects of one instance and recurses into each nested instance, with no
        /// depth limit beyond the block nesting. Neither flag is reset inside the loop, so once
        /// both are set the definition is added again for every remaining sub-object. Example:
        /// sub-objects inside, outside, outside add it twice.
        /// </summary>
        private static List<InstanceDefinition> CheckDefinitionInsideZensavoLayersRecursively(InstanceObject instanceObject, HashSet<int> zensavoLayers)
        {
            var illegalDefinitions = new List<InstanceDefinition>();
            bool zensavoLayerObject = false;
            bool outsideZensavoLayerObject = false;
            foreach (var item in instanceObject.GetSubObjects())
            {
                if (zensavoLayers.Contains(item.Attributes.LayerIndex))
                    zensavoLayerObject = true;
                else
                    outsideZensavoLayerObject = true;

                if (zensavoLayerObject && outsideZensavoLayerObject) // When we have content in 2 layers we know its an illigal defenition
                {
                    illegalDefinitions.Add(instanceObject.InstanceDefinition);
                }

                if (item is InstanceObject objNested) // heavy recursive
                {
                    illegalDefinitions.AddRange(CheckDefinitionInsideZensavoLayersRecursively(objNested, zensavoLayers));
                }
            }
            return illegalDefinitions;
        }

        /// <summary>
        /// Returns the indices of every layer whose full path starts with "Zensavo::", at any
        /// depth. Entries that are null or have no full path are skipped.
        /// </summary>
        private static HashSet<int> GetZensavoLayerIndexes(RhinoDoc rhinoDoc)
        {
            var zensavoLayersInRhino = new HashSet<int>();
            foreach (Layer layer in rhinoDoc.Layers)
            {
                if (layer == null || layer.FullPath == null)
                {
                    continue;
                }
                // Only sublayers count. The "Zensavo" parent itself has no "::" suffix and is left
                // out.
                if (layer.FullPath.StartsWith("Zensavo::"))
                    zensavoLayersInRhino.Add(layer.Index);
            }
            return zensavoLayersInRhino;
        }

        /// <summary>
        /// Returns false at the first instance on the checked layers whose definition is not
        /// deleted and is not named "Zensavo Building Position"; that name is exempt.
        /// </summary>
        private static bool CheckBlocks(RhinoDoc rhinoDoc, string[] layers, GeometryType[] invalidGeometries)
        {
            if (!invalidGeometries.Contains(GeometryType.Blocks))
                return true;

            var layerIndex = GetLayerIndex(rhinoDoc, layers);
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj is InstanceObject)
                {
                    var blockInstance = rObj as InstanceObject;
                    if (!blockInstance.InstanceDefinition.IsDeleted
                        && blockInstance.InstanceDefinition.Name != "Zensavo Building Position" &&
                        layerIndex.Contains(blockInstance.Attributes.LayerIndex))
                    {

                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns indices in input order and silently drops paths that are not found. An empty
        /// result makes every caller's Contains test fail, so those checks pass.
        /// </summary>
        private static List<int> GetLayerIndex(RhinoDoc rhinoDoc, string[] layers)
        {
            var layerIndex = new List<int>();
            foreach (var layer in layers)
            {
                var i = rhinoDoc.Layers.FindByFullPath(layer, -1);
                // Index 0, the first layer in the table, is dropped along with "not found" (-1). A
                // Zensavo layer at index 0 is never checked.
                if (i > 0)
                    layerIndex.Add(i);
            }

            return layerIndex;
        }

        /// <summary>
        /// Selection is by definition name and layer only; the result is left selected after the
        /// redraw.
        /// </summary>
        private static void SelectAllBlocks(RhinoDoc rhinoDoc, string[] layers)
        {
            rhinoDoc.Objects.UnselectAll();
            var layerIndex = GetLayerIndex(rhinoDoc, layers);
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj is InstanceObject)
                {
                    InstanceObject blockInstance = rObj as InstanceObject;
                    if (blockInstance.InstanceDefinition.Name != "Zensavo Building Position" &&
                        layerIndex.Contains(blockInstance.Attributes.LayerIndex))
                    {
                        rhinoDoc.Objects.Select(rObj.Id);
                    }
                }
            }
            rhinoDoc.Views.Redraw();
        }

        /// <summary>
        /// Check for nurbs in layers that only polylines are supported in
        /// </summary>
        /// <param name="rhinoDoc">The current Rhino Doc</param>
        /// <param name="layers">Layers to check</param>
        /// <returns>True if only polylines on supported layers, otherwise false</returns>
        internal static bool PolylineCurveChecker(RhinoDoc rhinoDoc, string[] layers)
        {
            var layersToCheck = new List<string>();
            foreach (var layer in layers)
            {
                if (PolylineOnlyLayers.Contains(layer))
                {
                    layersToCheck.Add(layer);
                }
            }

            if (layersToCheck.Count == 0) return true;

            var layerIndex = GetLayerIndex(rhinoDoc, layersToCheck.ToArray());
            List<RhinoObject> nurbsInWrongLayers = new List<RhinoObject>();
            foreach (RhinoObject rObj in rhinoDoc.Objects)
            {
                if (rObj.Geometry is PolylineCurve)
                {
                    continue;
                }
                if (layerIndex.Contains(rObj.Attributes.LayerIndex))
                {
                    nurbsInWrongLayers.Add(rObj);
                }
            }

            if (nurbsInWrongLayers.Count() > 0)
            {
                var dialog = new SelectGeometryDialog("You have non Polyline geometry in one of your Zensavo layers that only supports Polylines.\nWhat would you like to do?", "Select Geometry", false, null, 400, 185);
                dialog.ShowModal(RhinoEtoApp.MainWindow);
                if (dialog.Result == SelectGeometryDialogButtons.SelectGeometry)
                {
                    rhinoDoc.Objects.UnselectAll();
                    foreach (RhinoObject rObj in nurbsInWrongLayers)
                    {
                        rObj.Select(true);
                    }
                    rhinoDoc.Views.Redraw();
                }
            }
            if (nurbsInWrongLayers.Count() == 0)
            {
                return true;
            }
            return false;
        }
    }
}
