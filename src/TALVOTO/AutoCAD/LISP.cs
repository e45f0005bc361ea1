/*
 * Exposes AutoCAD LISP functions that list block definitions and block references, read and edit
 * the drawing's custom summary properties, and prompt for a radius with a live circle preview.
 * Each LISP-callable method reads the active document, checks its argument buffer, and builds its
 * reply as a ResultBuffer of typed values that AutoCAD turns into a LISP list. Errors go through
 * PromptError, which writes a message to the command line and returns null, so the LISP caller
 * gets nil. Property edits copy the summary info into a DatabaseSummaryInfoBuilder, change it, and
 * assign it back to the database. The radius prompt draws its preview from a PointMonitor handler
 * that is attached just before the point prompt and detached in a finally block.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using acaddb = Autodesk.AutoCAD.DatabaseServices;
using app_ = Autodesk.AutoCAD.ApplicationServices.Core;

namespace TALVOTO
{
    public class Acad
    {

        #region CDP

        /// <summary>
        /// Returns one (name . objectId) dotted pair for each block definition that is not a
        /// layout, not from an external reference and not anonymous; for a drawing with only a
        /// "DOOR" block the result is (("DOOR" . &lt;id&gt;)).
        /// </summary>
        [LispFunction("alxa-block-list")]
        public ResultBuffer Block_List(ResultBuffer resbuf)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string ERR = "(alxa-block-list)";

            // A null buffer means LISP passed no arguments; any argument at all is rejected.
            if (resbuf != null) return (ResultBuffer)PromptError(ERR + ": no arguments allowed ");

            try
            {
                ResultBuffer rtnb = new ResultBuffer();
                // The outer ListBegin wraps all pairs, while each pair is opened with ListBegin
                // and closed with DottedPair instead of ListEnd, which gives (name . id) rather
                // than a two-element list.
                rtnb.Add(new TypedValue((int)LispDataType.ListBegin));

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId btrId in bt)
                    {
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                        // Model and paper space records, xref-defined blocks and anonymous blocks
                        // are left out of the list.
                        if (!btr.IsLayout && !btr.IsFromExternalReference && !btr.IsAnonymous)
                        {
                            rtnb.Add(new TypedValue((int)LispDataType.ListBegin));
                            rtnb.Add(new TypedValue((int)LispDataType.Text, btr.Name));
                            rtnb.Add(new TypedValue((int)LispDataType.ObjectId, btr.ObjectId));
                            rtnb.Add(new TypedValue((int)LispDataType.DottedPair));
                        }
                    }
                    bt.Dispose();
                    tr.Commit();
                }
                // When no block qualifies the buffer holds only ListBegin and ListEnd, an empty
                // list, which LISP reads as nil.
                rtnb.Add(new TypedValue((int)LispDataType.ListEnd));
                return rtnb;

            }
            catch (System.Exception e)
            {
                return (ResultBuffer)PromptError(ERR + ": " + e.Message + " ");
            }
        }

        /// <summary>
        /// Takes one block name and returns a list of the ObjectIds of its references, including
        /// references to dynamic-block variants; returns nil when the name is unknown or nothing
        /// references it.
        /// </summary>
        [LispFunction("alxa-block-list-byname")]
        public ResultBuffer Block_Byname(ResultBuffer resbuf)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string ERR = "(alxa-block-list-byname blockname)";

            if (resbuf == null) return (ResultBuffer)PromptError(ERR + ": too few arguments ");


            TypedValue[] vs = resbuf.AsArray();
            // The buffer is non-null here, so it holds at least one value and the only possible
            // count error is too many.
            if (vs.Length != 1) return (ResultBuffer)PromptError(ERR + ": too many arguments ");

            if (vs[0].TypeCode != (int)LispDataType.Text)
            {
                // A nil argument is shown as the word nil in the message instead of its typed
                // value.
                object ob = vs[0].TypeCode == (int)LispDataType.Nil ? "nil" : vs[0].Value;
                return (ResultBuffer)PromptError(ERR + string.Format(": bad argument type: stringp {0} ", ob));
            }

            var value = (string)vs[0].Value;

            // GetAllBlockReferenceIds is a lazy iterator, so Any() runs it up to the first id and
            // the foreach below runs it again from the start, opening a new transaction each time.
            IEnumerable<ObjectId> ids = GetAllBlockReferenceIds(db, value);
            if (ids != null && ids.Any())
            {
                ResultBuffer rtnb = new ResultBuffer();
                rtnb.Add(new TypedValue((int)LispDataType.ListBegin));
                foreach (ObjectId id in ids)
                {
                    rtnb.Add(new TypedValue((int)LispDataType.ObjectId, id));
                }
                rtnb.Add(new TypedValue((int)LispDataType.ListEnd));

                return rtnb;
            }

            return null;

        }

        /// <summary>
        /// Looks up one custom property by name without regard to case and returns its value
        /// string, or nil when no key matches; stored key "Project" is found by "PROJECT".
        /// </summary>
        [LispFunction("alxa-cdp-get")]
        public object DProp_Get(ResultBuffer resbuf)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string ERR = "(alxa-cdp-get propertyname)";

            if (resbuf == null) return PromptError(ERR + ": too few arguments ");


            TypedValue[] vs = resbuf.AsArray();
            if (vs.Length != 1) return PromptError(ERR + ": too many arguments ");

            if (vs[0].TypeCode != (int)LispDataType.Text)
            {
                object ob = vs[0].TypeCode == (int)LispDataType.Nil ? "nil" : vs[0].Value;
                return PromptError(ERR + string.Format(": bad argument type: stringp {0} ", ob));
            }

            var value = (string)vs[0].Value;

            try
            {
                DatabaseSummaryInfoBuilder sib = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
                IDictionary dbsi = sib.CustomPropertyTable;
                // Keys are compared in upper case, so if two keys differ only in case, the first
                // one enumerated is returned.
                foreach (string key in dbsi.Keys)
                {
                    if (key.ToUpper() == value.ToUpper())
                    {
                        return (string)dbsi[key];
                    }

                }
                return null;
            }
            catch (System.Exception e)
            {
                return PromptError(ERR + ": " + e.Message + " ");
            }

        }

        /// <summary>
        /// Returns every custom property as a (key . value) dotted pair inside one list, in the
        /// order the summary info enumerator gives them.
        /// </summary>
        [LispFunction("alxa-cdp-list")]
        public ResultBuffer DProp_List(ResultBuffer resbuf)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string ERR = "(alxa-cdp-list)";

            if (resbuf != null) return (ResultBuffer)PromptError(ERR + ": no arguments allowed ");

            try
            {
                ResultBuffer rtnb = new ResultBuffer();
                System.Collections.IDictionaryEnumerator enumerator = db.SummaryInfo.CustomProperties;

                rtnb.Add(new TypedValue((int)LispDataType.ListBegin));
                while (enumerator.MoveNext())
                {
                    System.Collections.DictionaryEntry item = enumerator.Entry;
                    rtnb.Add(new TypedValue((int)LispDataType.ListBegin));
                    rtnb.Add(new TypedValue((int)LispDataType.Text, item.Key));
                    rtnb.Add(new TypedValue((int)LispDataType.Text, item.Value));
                    rtnb.Add(new TypedValue((int)LispDataType.DottedPair));

                }
                rtnb.Add(new TypedValue((int)LispDataType.ListEnd));

                return rtnb;

            }
            catch (System.Exception e)
            {
                return (ResultBuffer)PromptError(ERR + ": " + e.Message + " ");
            }
        }

        /// <summary>
        /// Removes the custom property whose key matches without regard to case and returns T, or
        /// nil when no key matches.
        /// </summary>
        [LispFunction("alxa-cdp-remove")]
        public object DProp_Remove(ResultBuffer resbuf)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string ERR = "(alxa-cdp-remove propertyname)";

            if (resbuf == null) return PromptError(ERR + ": too few arguments ");


            TypedValue[] vs = resbuf.AsArray();
            if (vs.Length != 1) return PromptError(ERR + ": too many arguments ");

            if (vs[0].TypeCode != (int)LispDataType.Text)
            {
                object ob = vs[0].TypeCode == (int)LispDataType.Nil ? "nil" : vs[0].Value;
                return PromptError(ERR + string.Format(": bad argument type: stringp {0} ", ob));
            }

            var value = (string)vs[0].Value;

            bool ok = false;
            try
            {
                System.Collections.IDictionaryEnumerator en = db.SummaryInfo.CustomProperties;
                while (en.MoveNext())
                {
                    System.Collections.DictionaryEntry item = en.Entry;
                    if (item.Key.ToString().ToUpper() == value.ToUpper())
                    {
                        DatabaseSummaryInfoBuilder sib = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
                        IDictionary iDict = sib.CustomPropertyTable;
                        // item.Key carries the stored casing, so Contains and Remove work on the
                        // exact key even when the caller typed it in another case.
                        if (iDict.Contains(item.Key))
                        {
                            iDict.Remove(item.Key);
                            ok = true;
                        }

                        // The builder only edits a copy; assigning it back to SummaryInfo is what
                        // writes the removal into the drawing.
                        db.SummaryInfo = sib.ToDatabaseSummaryInfo();

                        // Returning true hands T to LISP; if the key was not in the builder's
                        // table the loop goes on over the original enumerator.
                        if (ok) return true;
                    }
                }
                return null;

            }
            catch (System.Exception e)
            {
                return PromptError(ERR + ": " + e.Message + " ");
            }
        }

        /// <summary>
        /// Creates or updates one custom property from two string arguments and returns the stored
        /// (key . value) pair; an existing key keeps its stored casing.
        /// </summary>
        [LispFunction("alxa-cdp-set")]
        public ResultBuffer DProp_Set(ResultBuffer resbuf)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string ERR = "(alxa-cdp-set propertyname value)";

            TypedValue[] vs = resbuf != null ? resbuf.AsArray() : new TypedValue[0];

            // A null buffer gives an empty array here so one check covers both no arguments and a
            // single argument.
            if ((resbuf == null) || vs.Length < 2) return (ResultBuffer)PromptError(ERR + ": too few arguments ");
            if (vs.Length > 2) return (ResultBuffer)PromptError(ERR + ": too many arguments ");

            if (vs[0].TypeCode != (int)LispDataType.Text)
            {
                object ob = vs[0].TypeCode == (int)LispDataType.Nil ? "nil" : vs[0].Value;
                return (ResultBuffer)PromptError(ERR + string.Format(": bad argument type: stringp {0} ", ob));
            }

            string propertyname = (string)vs[0].Value;
            // Keys containing any of these characters are rejected, and keys longer than 256
            // characters are rejected on the next line.
            bool charRestriction = (propertyname.IndexOfAny("\\<>/?\";:*|,=`".ToCharArray()) != -1);
            if (charRestriction) return (ResultBuffer)PromptError(ERR + ": invalid char in key ");
            if (propertyname.Length > 256) return (ResultBuffer)PromptError(ERR + ": key 256 chr max ");

            if (vs[1].TypeCode != (int)LispDataType.Text)
            {
                object ob = vs[1].TypeCode == (int)LispDataType.Nil ? "nil" : vs[1].Value;
                return (ResultBuffer)PromptError(ERR + string.Format(": bad argument type: stringp {0} ", ob));
            }

            string propertyvalue = (string)vs[1].Value;

            bool exist = false;
            System.Collections.DictionaryEntry entry = new System.Collections.DictionaryEntry();
            try
            {
                //for upcase check
                System.Collections.IDictionaryEnumerator en = db.SummaryInfo.CustomProperties;
                // Finds an existing key case-insensitively and adopts its stored casing; with
                // stored "Client", a call with "CLIENT" updates "Client" and returns ("Client" .
                // value).
                while (en.MoveNext())
                {
                    entry = en.Entry;
                    if (entry.Key.ToString().ToUpper() == propertyname.ToUpper())
                    {
                        propertyname = entry.Key.ToString();
                        exist = true;
                        break;
                    }
                }
                //end
                DatabaseSummaryInfoBuilder sib = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
                System.Collections.IDictionary iDict = sib.CustomPropertyTable;

                // The exist flag is needed because after a loop with no match, entry still holds
                // the last enumerated property, and Contains alone would overwrite that unrelated
                // property.
                if (exist && iDict.Contains(entry.Key))
                {
                    iDict[entry.Key] = propertyvalue;
                }
                else
                {
                    // No key matched in any case, so the property is added under the name as the
                    // caller typed it.
                    iDict.Add(propertyname, propertyvalue);
                }

                // Assigning the builder's result back is what stores the new or changed value in
                // the database.
                db.SummaryInfo = sib.ToDatabaseSummaryInfo();

                ResultBuffer rtnb = new ResultBuffer();
                rtnb.Add(new TypedValue((int)LispDataType.ListBegin));
                rtnb.Add(new TypedValue((int)LispDataType.Text, propertyname));
                rtnb.Add(new TypedValue((int)LispDataType.Text, propertyvalue));
                rtnb.Add(new TypedValue((int)LispDataType.DottedPair));

                return rtnb;

            }
            catch (System.Exception e)
            {
                return (ResultBuffer)PromptError(ERR + ": " + e.Message + " ");
            }
        }

        #endregion

        #region Graph

        /// <summary>
        /// Takes a base point (2D or 3D) and an optional prompt string, shows a circle around the
        /// base point that follows the cursor, and returns the picked distance as a real; Enter or
        /// an AutoCAD error gives nil.
        /// </summary>
        [LispFunction("alxa-getradius")]
        public object GetRadius_Trans(ResultBuffer resbuf)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            Editor AcEd = doc.Editor;
            string ERR = "(alxa-getradius pt [msg])";

            if (resbuf == null)
            {
                return PromptError(ERR + ": too few arguments ");
            }
            TypedValue[] vs = resbuf.AsArray();

            var msg = "\nSpecify radius: ";
            // With a single argument it must be a point; a lone string or number is reported as a
            // bad argument type.
            if (vs.Length == 1 && vs[0].TypeCode != (int)LispDataType.Point2d && vs[0].TypeCode != (int)LispDataType.Point3d)
            {
                object ob = vs[0].TypeCode == (int)LispDataType.Nil ? "nil" : vs[0].Value;
                return PromptError(ERR + string.Format(": bad argument type: point {0} ", ob));
            }
            else if (vs.Length > 2)
            {
                return PromptError(ERR + ": too many arguments ");
            }
            else if (vs.Length == 2 && (vs[0].TypeCode != (int)LispDataType.Point2d || vs[0].TypeCode != (int)LispDataType.Point3d) && vs[1].TypeCode != (int)LispDataType.Text)
            {
                return PromptError(ERR + ": invalid argument passed ");
            }

            // A text second argument replaces the default prompt.
            if (vs.Length == 2 && vs[1].TypeCode == (int)LispDataType.Text)
            {
                msg = (string)vs[1].Value;
            }

            Point3d basePt = new Point3d();
            // A 2D point is placed at Z = 0; any other value at this position is taken as a 3D
            // point.
            if (vs[0].TypeCode == (int)LispDataType.Point2d)
            {
                var pt2d = (Point2d)vs[0].Value;
                basePt = new Point3d(pt2d.X, pt2d.Y, 0.0);
            }
            else
            {
                basePt = (Point3d)vs[0].Value;
            }

            DBObjectCollection Markers = new DBObjectCollection();
            Autodesk.AutoCAD.Geometry.IntegerCollection viewportNumbers = new Autodesk.AutoCAD.Geometry.IntegerCollection();

            // The base point is mapped through the current UCS matrix into world coordinates,
            // which is where the preview circle is centred.
            var ucsPt = basePt.TransformBy(AcEd.CurrentUserCoordinateSystem);
            PointMonitorEventHandler monitor = null;

            try
            {
                // On each cursor move the handler erases and disposes the previous preview
                // circles, then draws one new circle, so Markers never holds more than one circle
                // after a call.
                monitor = (sender, e) =>
                {
                    Point3d pt = e.Context.RawPoint;
                    if (IsOrthModeOn()) pt = GetOrthoPoint(basePt, pt);
                    for (int i = 0; i < Markers.Count; i++)
                    {
                        TransientManager.CurrentTransientManager.EraseTransient(Markers[i], viewportNumbers);
                        Markers[i].Dispose();
                    }
                    Markers.Clear();

                    // The circle lies in the plane facing the current view direction, and its
                    // radius is the distance from the centre to the cursor's computed point.
                    Circle c = new Circle(ucsPt, AcEd.GetCurrentView().ViewDirection, ucsPt.DistanceTo(e.Context.ComputedPoint));
                    c.ColorIndex = 20;
                    Markers.Add(c);

                    TransientManager.CurrentTransientManager.AddTransient(c, TransientDrawingMode.DirectShortTerm, 128, viewportNumbers);
                };

                // The handler has to be attached before GetPoint, because the preview only runs
                // while the prompt is waiting for input.
                AcEd.PointMonitor += monitor;

                // UseBasePoint draws a rubber-band line from the base point, and AllowNone lets a
                // bare Enter finish with status None.
                var ppr = AcEd.GetPoint(new PromptPointOptions(msg)
                {
                    BasePoint = basePt,
                    UseBasePoint = true,
                    AllowNone = true
                });

                if (ppr.Status == PromptStatus.OK)
                {
                    // The result is the straight distance from base to pick; base (0,0,0) and pick
                    // (3,4,0) return 5.0.
                    return basePt.DistanceTo(ppr.Value);
                }
                if (ppr.Status == PromptStatus.None)
                {
                    return null;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // AutoCAD runtime errors are written to the command line and the method goes on to
                // return nil.
                AcEd.WriteMessage("\nException: {0}", ex.Message);
            }
            finally
            {
                // The finally block runs on every exit, including the returns above, so no preview
                // circle is left on screen and the handler is not left attached to the editor.
                for (int i = 0; i < Markers.Count; i++)
                {
                    TransientManager.CurrentTransientManager.EraseTransient(Markers[i], viewportNumbers);
                    Markers[i].Dispose();
                }
                Markers.Clear();
                if (monitor != null) AcEd.PointMonitor -= monitor;
            }

            return null;
        }

        #endregion

        #region Aux Voids

        /// <summary>
        /// Yields the ids of non-erased direct references to the named block, then those of every
        /// anonymous variant when the block is dynamic; an unknown name yields nothing, and the
        /// transaction stays open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<ObjectId> GetAllBlockReferenceIds(Database db, string blockName)
        {
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(blockName))
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead);

                    // The first argument limits the search to direct references rather than
                    // references nested inside other blocks.
                    foreach (ObjectId brId in btr.GetBlockReferenceIds(true, true))
                    {
                        if (!brId.IsEffectivelyErased && !btr.IsFromExternalReference && !btr.IsLayout)
                        {
                            yield return brId;
                        }
                    }

                    // References whose dynamic properties were changed point to anonymous
                    // definitions, so those definitions are searched too in order to find every
                    // reference to the block.
                    if (btr.IsDynamicBlock && !btr.IsFromExternalReference && !btr.IsLayout)
                    {
                        foreach (ObjectId btrId in btr.GetAnonymousBlockIds())
                        {
                            var anonymousBtr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                            {
                                foreach (ObjectId brId in anonymousBtr.GetBlockReferenceIds(true, true))
                                {
                                    if (!brId.IsEffectivelyErased)
                                    {
                                        yield return brId;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ORTHOMODE is read as an integer, and any value above zero counts as on.
        /// </summary>
        private static bool IsOrthModeOn()
        {
            var val = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ORTHOMODE");
            return (Convert.ToInt32(val) > 0);
        }

        /// <summary>
        /// Snaps pt onto the horizontal or vertical line through basePt, whichever is closer to the
        /// cursor direction, with ties going horizontal: base (0,0) and pt (5,2) give (5,0), pt
        /// (1,3) gives (0,3); Z is always 0.
        /// </summary>
        private static Point3d GetOrthoPoint(Point3d basePt, Point3d pt)
        {
            double ptX = pt.X;
            double ptY = pt.Y;

            Vector3d vec = basePt.GetVectorTo(pt);
            if (Math.Abs(vec.X) >= Math.Abs(vec.Y)) ptY = basePt.Y;
            else ptX = basePt.X;

            return new Point3d(ptX, ptY, 0);
        }

        /// <summary>
        /// Prints the message with a fixed prefix and returns null, so callers can return its
        /// result directly and hand nil to LISP.
        /// </summary>
        public static object PromptError(string str)
        {
            Document doc = app_.Application.DocumentManager.MdiActiveDocument;
            doc.Editor.WriteMessage("\nTALVOTO error: " + str);
            return null;
        }

        #endregion

    }
}
