/*
 * Turns a cell-grid motion mask into rectangular regions of interest on one video input, and turns
 * those regions back into a mask when the rule is reported. UpdateRule decodes a Base64,
 * Packbits-packed 18-row by 22-column bit matrix. It repeatedly peels off the largest all-true
 * rectangle and writes each one as a numbered roi_N component through the video input manager
 * service. ConfigurationToXml reads the enabled roi_N positions back, paints them onto an empty
 * matrix and packs it again. The XML methods describe the rule, its parameters and its motion
 * event topic.
 */
using Ion.Framework;
using Ion.Framework.Core;
using Ion.Framework.Helpers;
using Ion.Framework.Service;
using Ion.Services.Analytics.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ion.Services.Analytics.Engines
{
    /// <summary>
    /// Rule bound to one video input id, which prefixes every roi_N component key it reads or
    /// writes.
    /// </summary>
    public class VideoCellMotionDetectorRule : IAnalyticRule
    {
        #region Private Members
        /// <summary>
        /// Prefix for keys such as "&lt;id&gt;.roi_3.position"; set once by the constructor.
        /// </summary>
        private string m_VideoInputId;
        private bool m_IsActive = true;
        /// <summary>
        /// Grid size in cells; positions are stored as fractions of these counts, so both
        /// directions of conversion depend on them matching.
        /// </summary>
        private int m_Columns = 22;
        private int m_Rows = 18;
        /// <summary>
        /// Fixed size of the unpack target and the pack output buffer used with Packbits.
        /// </summary>
        private int m_BufferLength = 100;
        #endregion

        #region Construction
        /// <summary>
        /// Stores the id only; no service is touched until UpdateRule or ConfigurationToXml runs.
        /// </summary>
        public VideoCellMotionDetectorRule(string videoinputId)
        {
            m_VideoInputId = videoinputId;
        }
        #endregion

        #region IAnalyticRule interface
        public string Name
        {
            get
            {
                return "VideoCellMotionDetectorRule";
            }
            // Assignments are ignored; the getter returns the same constant every time.
            set
            {
            }
        }
        /// <summary>
        /// Used in the Type attribute of the rule XML and the Name attribute of the rule
        /// description.
        /// </summary>
        public string Type
        {
            get
            {
                return "CellMotionDetector";
            }
        }
        public bool IsActive
        {
            get
            {
                return m_IsActive;
            }
            set
            {
                m_IsActive = value;
            }
        }
        /// <summary>
        /// Each dictionary is applied in turn, so with several entries the ROI set written last is
        /// the one left in place. Entries without a non-empty "activecells" value change nothing,
        /// even if they carry delays or counts.
        /// </summary>
        public void UpdateRule(List<Dictionary<string, string>> configs)
        {
            configs.ForEach(x =>
            {
                // -1 marks "not supplied"; a supplied value of -1 is therefore indistinguishable
                // from an absent key. Non-numeric text makes Convert.ToInt32 throw FormatException
                // and aborts the remaining entries.
                int minCount = -1;
                string activeCells = null;
                int alarmOnDelay = -1;
                int alarmOffDelay = -1;

                if (x.ContainsKey("mincount"))
                {
                    minCount = Convert.ToInt32(x["mincount"]);
                }
                if (x.ContainsKey("alarmondelay"))
                {
                    alarmOnDelay = Convert.ToInt32(x["alarmondelay"]);
                }
                if (x.ContainsKey("alarmoffdelay"))
                {
                    alarmOffDelay = Convert.ToInt32(x["alarmoffdelay"]);
                }
                if (x.ContainsKey("activecells"))
                {
                    activeCells = Convert.ToString(x["activecells"]);
                }

                // Invalid Base64 throws FormatException from Convert.FromBase64String before any
                // ROI is changed.
                if (!string.IsNullOrEmpty(activeCells))
                {
                    // find ROIs from active cells bitmatrix
                    List<Rect> rois = new List<Rect>();
                    // 22 x 18 bits
                    var bytes = Convert.FromBase64String(activeCells);
                    var bytesTarget = new byte[m_BufferLength];
                    Packbits.Unpack(bytes, bytesTarget);
                    // The matrix is indexed [row, column] over the unpacked buffer; PrintMatrix
                    // echoes it to the console after each step.
                    var bitMatrix = new BitMatrix(m_Rows, m_Columns, bytesTarget);
                    PrintMatrix(bitMatrix);
                    // find rectangles
                    var rc = MaximalRectangle(bitMatrix);
                    // Rectangles are taken largest first and cleared, so they never overlap. A
                    // lone 1x1 cell ends the loop and is not turned into an ROI, while 1x2 or 2x1
                    // strips are still accepted. An all-false matrix yields a 0x0 rectangle and
                    // adds nothing. Each pass clears at least two cells, so the loop terminates.
                    while (rc.w > 1 || rc.h > 1)
                    {
                        rois.Add(rc);
                        SetToZeroRect(rc, bitMatrix);
                        PrintMatrix(bitMatrix);
                        rc = MaximalRectangle(bitMatrix);
                    }

                    // Disable valid ROIs
                    int roiIndex = 1;
                    // First pass: reset every existing ROI component, roi_1 upward, so ones not
                    // reused below stay disabled.
                    var pds = new List<PropertyDescription>();
                    var videoInputManagerService = ServiceManager.GetInstance().GetService("VideoInputManagerService");
                    // Indices run 1 to 9 and stop at the first index whose component is not valid,
                    // so a gap in numbering hides every ROI after it.
                    while (roiIndex < 10)
                    {
                        if (!ServiceManager.GetInstance().IsComponentValid(string.Format(@"{0}.roi_{1}", m_VideoInputId, roiIndex)))
                        {
                            break;
                        }
                        PropertyDescription pd = new PropertyDescription
                        {
                            Name = "Enabled",
                            AlternateName = string.Format(@"{0}.roi_{1}.enabled", m_VideoInputId, roiIndex),
                            Value = false
                        };
                        pds.Add(pd);
                        // A disabled ROI is also parked at full frame (0,0,1,1 in
                        // top,left,bottom,right order); ConfigurationToXml skips it because
                        // Enabled is false.
                        pd = new PropertyDescription
                        {
                            Name = "Position",
                            AlternateName = string.Format(@"{0}.roi_{1}.position", m_VideoInputId, roiIndex),
                            Value = string.Format("{0},{1},{2},{3}", 0, 0, 1, 1)
                        };
                        pds.Add(pd);

                        roiIndex++;
                    }

                    // Disables are sent in one call before the new settings, so the second call
                    // only needs to mention the ROIs actually in use.
                    if (pds.Count > 0)
                    {
                        // disable ROIs
                        videoInputManagerService.SetProperties(pds);
                    }

                    // Apply configuration from rule
                    pds.Clear();
                    // Second pass: rectangle k goes to roi_k in the order they were extracted,
                    // largest first.
                    roiIndex = 1;
                    rois.ForEach(rect =>
                    {
                        // roiIndex is not advanced on this return, so once one index is missing
                        // every later rectangle checks the same index and is dropped too. Extra
                        // rectangles beyond the available components are simply not applied.
                        if (!ServiceManager.GetInstance().IsComponentValid(string.Format(@"{0}.roi_{1}", m_VideoInputId, roiIndex)))
                        {
                            return;
                        }
                        
                        PropertyDescription pd = new PropertyDescription
                        {
                            Name = "Enabled",
                            AlternateName = string.Format(@"{0}.roi_{1}.enabled", m_VideoInputId, roiIndex),
                            Value = true
                        };
                        pds.Add(pd);
                        // ROI position
                        double left = Convert.ToDouble(rect.x) / Convert.ToDouble(m_Columns);
                        double top = Convert.ToDouble(rect.y) / Convert.ToDouble(m_Rows);
                        double right = Convert.ToDouble(rect.x + rect.w) / Convert.ToDouble(m_Columns);
                        double bottom = Convert.ToDouble(rect.y + rect.h) / Convert.ToDouble(m_Rows);
                        // Stored as fractions top,left,bottom,right with an exclusive far edge.
                        // For example, a rectangle x=11, y=9, w=11, h=9 becomes "0.5,0.5,1,1".
                        // InvariantCulture keeps the decimal point a '.' so ConfigurationToXml can
                        // parse it back.
                        pd = new PropertyDescription
                        {
                            Name = "Position",
                            AlternateName = string.Format(@"{0}.roi_{1}.position", m_VideoInputId, roiIndex),
                            Value = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", top, left, bottom, right)
                        };
                        pds.Add(pd);
                        // The count and delays are copied identically onto every applied ROI, and
                        // only when they were present in the config.
                        if (minCount != -1)
                        {
                            pd = new PropertyDescription
                            {
                                Name = "FrameCount",
                                AlternateName = string.Format(@"{0}.roi_{1}.framecount", m_VideoInputId, roiIndex),
                                Value = minCount
                            };
                            pds.Add(pd);
                        }
                        if (alarmOnDelay != -1)
                        {
                            pd = new PropertyDescription
                            {
                                Name = "AlarmOnDelay",
                                AlternateName = string.Format(@"{0}.roi_{1}.alarmondelay", m_VideoInputId, roiIndex),
                                Value = alarmOnDelay
                            };
                            pds.Add(pd);
                        }
                        if (alarmOffDelay != -1)
                        {
                            pd = new PropertyDescription
                            {
                                Name = "AlarmOffDelay",
                                AlternateName = string.Format(@"{0}.roi_{1}.alarmoffdelay", m_VideoInputId, roiIndex),
                                Value = alarmOffDelay
                            };
                            pds.Add(pd);
                        }
                        // Advanced only for rectangles actually applied, keeping roi numbering
                        // contiguous from 1.
                        roiIndex++;
                    });

                    // If no rectangles were found, this list is empty and the ROIs remain as the
                    // first pass left them: disabled.
                    if (pds.Count > 0)
                    {
                        // apply ROIs
                        videoInputManagerService.SetProperties(pds);
                    }


                }
            });
        }
        /// <summary>
        /// Produces the current rule configuration as XML from the live ROI properties, in the same
        /// parameter names that UpdateRule accepts in lower case.
        /// </summary>
        public string ConfigurationToXml()
        {
            var resultXml = new StringBuilder();

            resultXml.AppendFormat(@"<{0}:Rule xmlns:{0}='{1}' xmlns:{2}='{3}' Name='{4}' Type='{2}:{5}'>"
                , CommonNamespaces.AnalyticsNamespacePrefix
                , CommonNamespaces.AnalyticsNamespace
                , CommonNamespaces.OnVifSchemaNamespacePrefix
                , CommonNamespaces.OnVifSchemaNamespace
                , Name
                , Type);
            resultXml.AppendFormat(@"<{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            {
                PropertyDescription pd = ServiceManager.GetInstance().GetPropertyDescription(string.Format(@"{0}.roi_1.motiononthreshold", m_VideoInputId));
                resultXml.AppendFormat(@"<{0}:SimpleItem Name='MinCount' Value='{1}'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, 4);
            }

            {
                // Delays are read from roi_1 only; UpdateRule writes the same value to every ROI,
                // and the item is omitted when roi_1 has no such property.
                PropertyDescription pd = ServiceManager.GetInstance().GetPropertyDescription(string.Format(@"{0}.roi_1.alarmondelay", m_VideoInputId));
                if (pd != null)
                    resultXml.AppendFormat(@"<{0}:SimpleItem Name='AlarmOnDelay' Value='{1}'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, pd.Value);
            }

            {
                PropertyDescription pd = ServiceManager.GetInstance().GetPropertyDescription(string.Format(@"{0}.roi_1.alarmoffdelay", m_VideoInputId));
                if (pd != null)
                    resultXml.AppendFormat(@"<{0}:SimpleItem Name='AlarmOffDelay' Value='{1}'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, pd.Value);
            }

            // convert roi to mask
            var bytes = new byte[m_BufferLength];
            for (int i = 0; i < m_BufferLength; i++)
            {
                bytes[i] = 0;
            }
            // Empty mask with the same dimensions that UpdateRule decodes into.
            var bm = new BitMatrix(m_Rows, m_Columns, bytes);
            // Same 1 to 9 walk as UpdateRule, stopping at the first invalid roi_N.
            for (int i = 1; i < 10; i++)
            {
                if (!ServiceManager.GetInstance().IsComponentValid(string.Format(@"{0}.roi_{1}", m_VideoInputId, i)))
                {
                    break;
                }
                PropertyDescription pd = ServiceManager.GetInstance().GetPropertyDescription(string.Format(@"{0}.roi_{1}.enabled", m_VideoInputId, i));
                // Disabled ROIs contribute no cells, which is why the full-frame parking position
                // written by UpdateRule does not flood the mask.
                if (pd != null && Convert.ToBoolean(pd.Value))
                {
                    // position
                    pd = ServiceManager.GetInstance().GetPropertyDescription(string.Format(@"{0}.roi_{1}.position", m_VideoInputId, i));
                    // Splits on commas and spaces with empty entries removed, so "0.5, 0.5, 1, 1"
                    // parses the same as "0.5,0.5,1,1". Any count other than four parts leaves
                    // this ROI out of the mask.
                    string[] positions = Convert.ToString(pd.Value).Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (positions.Length == 4)
                    {
                        double top = Convert.ToDouble(positions[0], CultureInfo.InvariantCulture);
                        double left = Convert.ToDouble(positions[1], CultureInfo.InvariantCulture);
                        double bottom = Convert.ToDouble(positions[2], CultureInfo.InvariantCulture);
                        double right = Convert.ToDouble(positions[3], CultureInfo.InvariantCulture);

                        // Fractions are scaled back to cell edges with Math.Round, which rounds
                        // midpoints to even. So left 0.25 gives 5.5, which becomes 6, and right
                        // 0.75 gives 16.5, which becomes 16. Positions written by UpdateRule are
                        // exact multiples of a cell and round-trip without change.
                        var left_index = Convert.ToInt32(Math.Round(left * m_Columns));
                        var right_index = Convert.ToInt32(Math.Round(right * m_Columns));

                        var top_index = Convert.ToInt32(Math.Round(top * m_Rows));
                        var bottom_index = Convert.ToInt32(Math.Round(bottom * m_Rows));

                        // Set bitmatrix with ROI
                        Rect rc = new Rect(left_index, top_index, right_index - left_index, bottom_index - top_index);
                        // Cells are tested with the half-open Rect check, so a rectangle from cell
                        // 11 to 22 fills columns 11 through 21. A zero or negative width or height
                        // fills nothing.
                        for (int row = 0; row < m_Rows; row++)
                        {
                            for (int column = 0; column < m_Columns; column++)
                            {
                                if (rc.isPointInside(column, row))
                                {
                                    bm[row, column] = true;
                                }
                            }
                        }
                    }
                }
            }
            // pack mask
            var packedBytes = new byte[m_BufferLength];
            // Packs the byte buffer the BitMatrix was constructed over; bm itself is not read
            // again here. The returned count limits the Base64 text to the bytes actually
            // produced.
            int count = Packbits.Pack(bytes, packedBytes);
            string activeCellsData = Convert.ToBase64String(packedBytes, 0, count);
            resultXml.AppendFormat(@"<{0}:SimpleItem Name='ActiveCells' Value='{1}'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, activeCellsData);
            resultXml.AppendFormat(@"</{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            resultXml.AppendFormat(@"</{0}:Rule>", CommonNamespaces.AnalyticsNamespacePrefix);

            return resultXml.ToString();
        }
        /// <summary>
        /// Static description of the rule type: four parameters with their schema types, and a
        /// non-property motion message with source tokens, rule name and a boolean IsMotion
        /// payload.
        /// </summary>
        public string DescriptionToXml()
        {
            var resultXml = new StringBuilder();

            resultXml.AppendFormat(@"<{0}:RuleDescription xmlns:{0}='{1}' Name='{0}:{2}'>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifSchemaNamespace, Type);

            resultXml.AppendFormat(@"<{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='MinCount' Type='{1}:integer'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
            resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='AlarmOnDelay' Type='{1}:integer'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
            resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='AlarmOffDelay' Type='{1}:integer'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
            resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='ActiveCells' Type='{1}:base64Binary'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
            resultXml.AppendFormat(@"</{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            resultXml.AppendFormat(@"<{0}:Messages IsProperty='false'>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            {
                resultXml.AppendFormat(@"<{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='VideoSourceConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='VideoAnalyticsConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='Rule' Type='{1}:string'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
                resultXml.AppendFormat(@"</{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            }
            {
                resultXml.AppendFormat(@"<{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='IsMotion' Type='{1}:boolean'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
                resultXml.AppendFormat(@"</{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            }

            resultXml.AppendFormat(@"<{0}:ParentTopic>{2}</{0}:ParentTopic>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifTopicsNamespacePrefix, @"tns1:RuleEngine/CellMotionDetector/Motion");
            resultXml.AppendFormat(@"</{0}:Messages>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            resultXml.AppendFormat(@"</{0}:RuleDescription>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            return resultXml.ToString();
        }
        /// <summary>
        /// Returns the topic path and HTTP event name through the out parameters, and the XML
        /// fragment for that topic tree as the result. The path matches the ParentTopic in
        /// DescriptionToXml.
        /// </summary>
        public string EventTopicDescriptionToXml(out string topic, out string httpEvent)
        {
            topic = @"tns1:RuleEngine/CellMotionDetector/Motion";
            httpEvent = HttpConstants.HttpAnalyticMotionEvent;
            var resultXml = new StringBuilder();

            resultXml.AppendFormat("<tns1:RuleEngine xmlns:{0}=\"{1}\" xmlns:{2}=\"{3}\" xmlns:{4}=\"{5}\">"
                , CommonNamespaces.OnVifTopicsNamespacePrefix
                , CommonNamespaces.OnVifTopicsNamespace
                , CommonNamespaces.XMLSchemaNamespacePrefix
                , CommonNamespaces.XMLSchemaNamespace
                , CommonNamespaces.OnVifSchemaNamespacePrefix
                , CommonNamespaces.OnVifSchemaNamespace);
            resultXml.AppendLine(@"<CellMotionDetector>");
            // The topic attribute marks Motion as the leaf topic node under
            // RuleEngine/CellMotionDetector.
            resultXml.AppendFormat(@"<Motion {0}:topic=""true"" xmlns:{0}=""{1}"">", CommonNamespaces.WSTopicNamespacePrefix, CommonNamespaces.WSTopicNamespace);
            resultXml.AppendFormat(@"<{0}:MessageDescription IsProperty='false'>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            {
                resultXml.AppendFormat(@"<{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='VideoSourceConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='VideoAnalyticsConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='Rule' Type='{1}:string'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
                resultXml.AppendFormat(@"</{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            }
            {
                resultXml.AppendFormat(@"<{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);
                resultXml.AppendFormat(@"<{0}:SimpleItemDescription Name='IsMotion' Type='{1}:boolean'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
                resultXml.AppendFormat(@"</{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            }
            resultXml.AppendFormat(@"</{0}:MessageDescription>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            resultXml.AppendLine(@"</Motion>");
            resultXml.AppendLine(@"</CellMotionDetector>");
            resultXml.AppendLine(@"</tns1:RuleEngine>");

            return resultXml.ToString();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Largest all-true axis-aligned rectangle, found in one row-by-row sweep. For each column
        /// it keeps the run height of true cells ending at the current row, plus the left bound
        /// (inclusive) and right bound (exclusive) over which that whole run stays true. The
        /// candidate area is height times width. For example, a block of true cells in rows 1-2 and
        /// columns 4-6 gives, at row 2, height 2, left 4, right 7 and area 6, returned as
        /// (4,1,3,2).
        /// </summary>
        Rect MaximalRectangle(BitMatrix matrix)
        {
            int maxArea = 0;
            int nrows = matrix.RowCount;
            int ncols = matrix.ColumnCount;
            int max_x=0, max_y=0, max_h=0, max_w=0;

            // Carries across rows: a column's left bound can only move right while its run
            // continues, hence the Math.Max below.
            int[] rowStart = new int [ncols];//leftmost column reachable per column
            // Starts at ncols (exclusive edge) so the Math.Min below can only narrow it while the
            // run continues.
            int[] rowEnd = Enumerable.Repeat(ncols, ncols).ToArray();//initially all elements are ncols
            int[] height = new int[ncols];		// heights of rectangles under which resp. bit maps lie

            int left = 0;	// initialize left as 0
            int right;

            // traverse over rows
            for (int i = 0; i < nrows; i++)
            {
                // left defines leftmost column
                // where we can find a 1 such that
                // all elements up to the current
                // column are also 1.
                left = 0;

                // rightmost boundary starts at ncols
                right = ncols;

                // traverse through columns in a row
                for (int j = 0; j < ncols; j++)
                {
                    // if element is 0,
                    // the height of rectangle is 0
                    if (!matrix[i, j])
                    {
                        height[j] = 0;
                    }
                    else
                    {
                        // i.e. element at (i, j) is 1, and element
                        // at (i-1, j) is also 1 then height 
                        // of the rectangle can be increased
                        // by 1
                        height[j]++;
                    }

                    // A false cell resets this column's bound and pushes the running left edge
                    // past it. The reset is harmless because height 0 makes the area 0.
                    if (!matrix[i, j])
                    {
                        rowStart[j] = 0;
                        left = j + 1;
                    }

                    else
                    {
                        // since we need the position
                        // of the leftmost 1 in
                        // the jth column.
                        rowStart[j] = Math.Max(rowStart[j], left);
                    }
                }

                // find the rightmost 1 in same row
                // when traversing from right to left
                for (int j = ncols - 1; j >= 0; j--)
                {
                    // if element at (i, j) is 0,
                    // rowEnd[j] will be ncols
                    if (!matrix[i, j]){
                        // Mirror of the left scan: a false cell becomes the new exclusive right
                        // edge for the cells to its left.
                        rowEnd[j] = ncols;
                        right = j;
                    }

                    else
                    {
                        // change rowEnd as it will be at
                        // least 'right'
                        rowEnd[j] = Math.Min(rowEnd[j], right);
                    }
                }

                //change area if required
                for (int j = 0; j < ncols; j++)
                {
                    // Strict comparison keeps the first rectangle of maximal area, which is the
                    // earliest row end and then the leftmost column. An all-false matrix never
                    // passes, and the result stays (0,0,0,0).
                    if ((height[j] * (rowEnd[j] - rowStart[j])) > maxArea)
                    {
                        max_x = rowStart[j];
                        // The run ends at row i, so its top row is i minus height plus one.
                        max_y = i - (height[j]-1);
                        max_h = height[j];
                        max_w = rowEnd[j] - rowStart[j];
                        maxArea = Math.Max(maxArea, height[j] * (rowEnd[j] - rowStart[j]));
                    }
                }
            }

            return new Rect(max_x, max_y, max_w, max_h);
        }
        /// <summary>
        /// Outer loop walks columns (x) and inner loop walks rows (y), hence the [row, column]
        /// index bm[j, i]. Clearing the cells lets the next MaximalRectangle call find a disjoint
        /// rectangle.
        /// </summary>
        void SetToZeroRect(Rect rc, BitMatrix bm)
        {
            for (int i = rc.x; i < rc.x + rc.w; i++)
            {
                for (int j = rc.y; j < rc.y + rc.h; j++)
                {
                    bm[j, i] = false;
                }
            }
        }
        /// <summary>
        /// Console trace of the matrix: one line per row, each cell shown as 0 or 1, framed by
        /// blank lines.
        /// </summary>
        static void PrintMatrix(BitMatrix bm)
        {
            Console.WriteLine();
            Console.WriteLine();
            for (int i = 0; i < bm.RowCount; i++)
            {
                for (int j = 0; j < bm.ColumnCount; j++)
                {
                    Console.Write(" {0} ", bm[i, j] ? "1" : "0");
                }
                Console.WriteLine();
            }
            Console.WriteLine();
            Console.WriteLine();
        }
        #endregion
    }

    #region Helper Classes
    /// <summary>
    /// Cell rectangle with top-left corner (x, y) in columns and rows, and size w by h; far edges
    /// are exclusive.
    /// </summary>
    class Rect
    {
        public int x;
        public int y;
        public int w;
        public int h;

        /// <summary>
        /// No validation: zero or negative sizes are accepted and simply contain no points.
        /// </summary>
        public Rect(int x, int y, int w, int h) { this.x = x; this.y = y; this.w = w; this.h = h; }
        
        /// Returns true if the specified xy-coordinate is inside the Region.
        public bool isPointInside(int x, int y)
        {
            return x >= this.x && x < this.x + this.w && y >= this.y && y < this.y + this.h;
        }
    }
    #endregion
}
