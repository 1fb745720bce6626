/*
 * Turns replies, notifications, heartbeats and IO events from an RFID reader into TagInfo,
 * NotifyInfo, ReaderInfo and IO event objects, and turns reader settings text into a Hashtable.
 * The input can be line-based text or XML. The public entry points detect the format, mostly by
 * looking for a '<', and hand off to a text or an XML parser. Tag-bearing paths end in two shared
 * per-tag routines: parseTextTagString for "Tag:..." lines and parseXMLTagData for tag elements.
 * ParseCustomTag reads tags laid out by a user format string in which ${NAME} marks a field. The
 * only shared state is the NUL character chZero, used to strip NULs and as a split marker, and the
 * lock object, which only the two ParseReaderState overloads take.
 */
using System;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Xml;

namespace nsLanneVel
{
    /// <summary>
    /// Holds only static members and keeps no per-instance state. The parsers pass results back
    /// only through return values and out parameters.
    /// </summary>
    public class AlienUtils
    {
        /// <summary>
        /// Only the two ParseReaderState overloads lock on this object. Concurrent calls to those
        /// overloads run one at a time, while every other parser here runs without a lock.
        /// </summary>
        static readonly object moPadLock = new object(); // used to lock threads to allow only one at a time access.
        /// <summary>
        /// The NUL character '\0'. Reader data may carry NULs, and XmlDocument.LoadXml rejects them
        /// because NUL is not a legal XML character, so most parsers strip them first. The
        /// notification and settings parsers also turn CRLF into this character so they can split
        /// lines on a single character.
        /// </summary>
        static char chZero = Convert.ToChar(0);
        internal const int DEFAULT_TIMEOUT = 60000; // timeout after 60s default

        //********************** Static Utilities *************************
        #region tag list
        public static int ParseTagList(string sData, out TagInfo[] aTagList)
        {
            // Set before any check, so every early return hands the caller null rather than an
            // unassigned array.
            aTagList = null;

            // Null, empty or whitespace-only input counts as zero tags and leaves the array null.
            if (sData == null) return 0;
            if (sData.Trim().Length == 0) return 0;

            // A leading '<', after any whitespace, picks the XML parser.
            if (sData.TrimStart().StartsWith("<"))
                return ParseXMLTagList(sData.TrimStart(), out aTagList);
            else
                return ParseTextTagList(sData, out aTagList);
        }

        /// <summary>
        /// Turns each CRLF-separated line that contains "Tag:" into one TagInfo through
        /// parseTextTagString. Returns the number of tags; aTagList stays null when that number is
        /// 0.
        /// </summary>
        public static int ParseTextTagList(string sData, out TagInfo[] aTagList)
        {
            List<TagInfo> taglist = new List<TagInfo>();
            aTagList = null;

            if (sData == null) return 0;
            // The whole reply is rejected with 0 when any of these words appears anywhere in it,
            // in any case. For example, a reply holding several valid tag lines plus one line
            // mentioning "error" yields no tags at all.
            if (sData.ToLower().IndexOf("busy") != -1 || sData.ToLower().IndexOf("not connected!") != -1 || sData.ToLower().IndexOf("error") != -1 || sData.ToLower().IndexOf("no tag") != -1 || sData == "") 
                return 0;

            // clear all the null characters
            string removeNull = sData.Replace(chZero.ToString(), "");

            // split each string at the carriage return/line feed
            string[] sa = removeNull.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            TagInfo tag;
            // Lines are split only on the exact pair CRLF. A lone '\n' stays inside a line, so
            // LF-only input arrives as a single line and gives at most one tag, because
            // parseTextTagString lets later "Tag:" pieces overwrite earlier ones.
            for (int i = 0; i < sa.Length; i++)
            {
                // Blank lines and lines beginning with '#' are skipped; '#' lines are the header
                // lines of a text notification. The '#' test is made on the untrimmed line.
                if( sa[i].Trim().Length > 0 && ! sa[i].StartsWith("#"))
                {
                    tag = null;
                    // Lines without "Tag:" are ignored. parseTextTagString always returns an
                    // object, so every "Tag:" line adds an entry. A non-numeric Count, Ant, RxAnt,
                    // TxAnt or Proto value throws from int.Parse straight out of this method.
                    if (sa[i].IndexOf("Tag:") != -1)
                    {
                        tag = parseTextTagString(sa[i]);
                        if (tag != null)
                        {
                            taglist.Add(tag);    // add to tag list
                        }
                    }
                }

            }

            // With no tags the out array stays null rather than empty, which matches the early
            // returns above.
            if (taglist.Count > 0)
            {
                aTagList = taglist.ToArray();
            }

            return taglist.Count;

        }




        /// <summary>
        /// Loads the reply as XML and passes each child of the root element to parseXMLTagData,
        /// keeping the non-null results. Any failure, whether malformed XML or a bad number inside
        /// a tag, surfaces as a plain Exception whose message is prefixed with this method's name.
        /// </summary>
        public static int ParseXMLTagList(string sData, out TagInfo[] aTagList)
        {
            aTagList = null;

            if( sData == null)
                return 0;

            try
            {
                ArrayList alTags = new ArrayList();
                TagInfo tag = null;
                int n;

                if (sData == null)
                    return 0;
                // The 'PreserveWhitespace' property specifies whether the XmlDocument preserves significant white space on load.
                XmlDocument doc = new XmlDocument();
                // With whitespace discarded, the indentation between elements does not become
                // nodes. The sibling walk below and the FirstChild reads in parseXMLTagData
                // therefore meet elements and text rather than formatting.
                doc.PreserveWhitespace = false; //default is True so white space in the data is preserved.  False will ignore all whitespace
                // NUL would make LoadXml throw, so it is removed before the text is loaded.
                doc.LoadXml(sData.Replace(chZero.ToString(), ""));  //Clear all the null characters");

                XmlNode root = doc.DocumentElement;

                // A root with no children returns 0 and leaves aTagList null.
                if (root.HasChildNodes)
                {
                    XmlNode ndTaglistTag = root.FirstChild;
                    tag = null;

                    // Non-element siblings, and elements without children, make parseXMLTagData
                    // return null and are skipped.
                    while (ndTaglistTag != null)
                    {
                        tag = parseXMLTagData( ndTaglistTag);
                        if (tag != null)
                            alTags.Add(tag);

                        tag = null;

                        ndTaglistTag = ndTaglistTag.NextSibling;
                    }   /// </while>

                    // This branch runs whenever the root has children. A root whose children all
                    // parse to null therefore yields an empty array and 0, unlike
                    // ParseTextTagList, which leaves the array null in that case.
                    if (alTags != null)
                    {
                        n = alTags.Count;
                        aTagList = (TagInfo[])alTags.ToArray(typeof(TagInfo));
                        return n;
                    }
                    aTagList = null;
                    return 0;
                }
                else
                {
                    return 0; // "Zero tags";	
                }
            }
            catch (Exception e)
            {
                // Only e.Message is carried into the new exception; the original type and stack
                // trace are not kept.
                throw new Exception("Exception in AlienUtils.ParseXMLTagList: " + e.Message);
            }
        }

        /// <summary>
        /// Parses only the '#' header of a text notification, with withTags false. The non-'#'
        /// lines come back through tagList as raw text joined with CRLF, or null when there were
        /// none.
        /// </summary>
        internal static NotifyInfo ParseNotifyHeader(string sNotification, out string tagList)
        {
            NotifyInfo notifyInfo = null;
            tagList = null;

            notifyInfo = parseTextNotification(sNotification, false, out tagList);

            return notifyInfo;
        }

        /// <summary>
        /// The XML parser is chosen when the root-name prefix searched for here occurs anywhere in
        /// the text. Anything before it, such as an XML declaration, is cut off first.
        /// sNotification must not be null, since IndexOf is called on it directly.
        /// </summary>
        public static int ParseNotification(string sNotification, out NotifyInfo oNotifyInfo)
        {
            oNotifyInfo = null;
            // check to see if it's XML or not.
            int index = sNotification.IndexOf("<Alien-RFID-");
            if (index >= 0)
                return ParseXMLNotification(sNotification.Substring(index), out oNotifyInfo);

            return ParseTextNotification(sNotification, out oNotifyInfo);
        }

        /*
         * Regular notification format:
            #Reader:
            #   ReaderName: user-defined name (1-6 chars)
            #   ReaderType: “Alien RFID Reader 908”
            #   IPAddress: Ethernet address in dot notation
            #   CommandPort: 23
            #   Time: time of message (3)
            #   Reason: reason for sending this message (4)
            #Tag(s):
            #   Tag: tag ID
            #   Disc: discovery time
            #   Last: last seen time
            #   Count: times read
            #   Ant: antenna number
            #   CRC: tag CRC

            #Alien-RFID-Notification
            #   Reason: reason
         */
        internal static NotifyInfo parseTextNotification( string sNotification, bool withTags, out string tagList)
        {
            // Builds a NotifyInfo from a text notification. Reading starts at the first '#', and
            // the text is split into CRLF lines. '#Key: value' lines fill the header fields; other
            // lines are counted as tag lines when withTags is set, or collected raw into tagList
            // when it is not. With withTags set, the text from the first '#' onward is then passed
            // whole to ParseTextTagList. Returns null for null input or for input with neither '#'
            // nor "Tag:".
            NotifyInfo notifyInfo = null;
            tagList = null;

            if( sNotification == null)
                return null;

            string sTags;
            int nTagCount = 0;

            System.Text.StringBuilder sbRegText = new System.Text.StringBuilder();

            // get index of '#', that's where it starts.
            int n = sNotification.IndexOf('#');
            // With no '#' at all, the text from the first "Tag:" onward is treated as a bare tag
            // list, and every header field stays unset.
            if( n < 0)
            {
                // for some reason the "hash" has been lost
                n = sNotification.IndexOf("Tag:");
                if (n < 0)
                    return null;
                sTags = sNotification.Substring(n);

                nTagCount = 1;  // so that tags get parsed!
                notifyInfo = new NotifyInfo();
            }
            else
            {
                // split at \r\n#
                sTags = sNotification.Substring(n);

                // CRLF becomes NUL so that a single-character Split can be used. A NUL already
                // present in the input also acts as a line break, while a lone '\r' or '\n' does
                // not.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(sTags);
                sb.Replace("\r\n", "\0");   // replace with NULL character so we can split it
                string crNotifyLf = sb.ToString();
                char[] sep = new char[1];
                sep[0] = chZero;
                string[] list = crNotifyLf.Split(sep);

                // figure out how many '#' strings we have

                int sLen = list.GetUpperBound(0);
                notifyInfo = new NotifyInfo();
                // sLen is the last index, and the loop runs from 1 to sLen - 1, so the first and
                // last pieces are never read. For "#Header\r\n#Time: 10:00\r\nTag:X\r\n" the
                // pieces are "#Header", "#Time: 10:00", "Tag:X" and ""; sLen is 3, so pieces 1 and
                // 2 are read. A final line without a trailing CRLF is therefore not examined by
                // this loop.
                for (int i = 1; i < sLen; i++)
                {
                    string s = list[i];
                    if (s.Length > 0)
                    {
                        if (s.StartsWith("#"))
                        {
                            // The key ends at the first ": " and the value starts after it.
                            // "#Time: 10:49:35" gives key "Time" and value "10:49:35", because the
                            // colons inside the time have no space after them. '#' lines without
                            // ": " are skipped.
                            int k = s.IndexOf(": ");
                            if (k < 0)
                                continue;
                            // The key is not trimmed. A line written as "#   Time: x" gives a key
                            // with leading spaces, which matches no case below and is dropped.
                            string sToken = s.Substring(1, (k-1));    // skip the '#'
                            string sValue = s.Substring((k+2), s.Length - (k+2)); // skip the ": "

                            // Keys are matched exactly and case-sensitively. Each "continue" moves
                            // the for loop to the next line, and unknown keys are ignored.
                            switch (sToken)
                            {
                                case "ReaderName":
                                    notifyInfo.ReaderName = sValue;
                                    continue;
                                case "ReaderType":
                                    notifyInfo.ReaderType = sValue;
                                    continue;
                                case "IPAddress":
                                    notifyInfo.IPAddress = sValue;
                                    continue;
                                case "CommandPort":
                                    notifyInfo.CommandPort = sValue;
                                    continue;
                                case "Time":
                                    notifyInfo.Time = sValue;
                                    continue;
                                case "Reason":
                                    notifyInfo.Reason = sValue;
                                    continue;
                                case "StartTriggerLines":
                                    notifyInfo.StartTriggerLines = sValue;
                                    continue;
                                case "StopTriggerLines":
                                    notifyInfo.StopTriggerLines = sValue;
                                    continue;
                                case "MACAddress":
                                    notifyInfo.MACAddress = sValue;
                                    continue;
                                default:
                                    continue; // '#' after tag does not count
                            }	// switch sToken
                        }
                        else
                        {
                            // A non-'#' line is a tag line. With withTags it is only counted,
                            // because ParseTextTagList re-reads all the lines later; without
                            // withTags it is kept, with its CRLF restored, for the tagList out
                            // parameter.
                            if (withTags)
                                nTagCount++;
                            else
                            {
                                sbRegText.Append(s + "\r\n");
                            }
                        }
                    }
                } /// </for>
            }

            // now parse the tags
            if (withTags)
            {
                TagInfo[] taglist = null;
                // The count only decides whether to parse at all; the tags come from
                // ParseTextTagList run on the text from the first '#' onward, which skips the '#'
                // lines itself. Since that method rejects text containing words such as "error", a
                // header value holding one of those words also leaves TagList null.
                if (nTagCount > 0)
                {
                    if (ParseTextTagList(sTags, out taglist) > 0)
                    {
                        notifyInfo.TagList = taglist;
                    }
                    else
                        notifyInfo.TagList = null;
                }	// nTagCount
            }

            if (sbRegText.Length > 0)
            {
                // tagList only gets content when withTags is false, because with withTags set no
                // lines are collected.
                tagList = sbRegText.ToString();
            }

            return notifyInfo;
        }

        /// <summary>
        /// Returns the number of parsed tags. The result is 0 both when the notification could not
        /// be read and when it held no tags; callers tell these apart by checking oNotifyInfo for
        /// null.
        /// </summary>
        public static int ParseTextNotification(string sNotification, out NotifyInfo oNotifyInfo)
        {
            string taglist;
            // parse the #header first
            oNotifyInfo = parseTextNotification(sNotification, true, out taglist);

            if (oNotifyInfo == null)
                return 0;

            if (oNotifyInfo.TagList == null)
                return 0;

            return oNotifyInfo.TagList.Length;
        }

        /// <summary>
        /// Clears alTags, then fills it with one TagInfo per element child of xnodeFE that has
        /// children, and returns how many were added. Numeric fields go through int.Parse, so a
        /// non-numeric value throws to the caller.
        /// </summary>
        internal static int parseXmlNotificatonTagList(XmlNode xnodeFE, ref ArrayList alTags)
        {
            alTags.Clear();

            if (xnodeFE == null)
                return 0;

            XmlNode fenode, fechildnode;
            XmlNode chtext;
            TagInfo tag = null;

            for (fenode = xnodeFE.FirstChild; fenode != null; fenode = fenode.NextSibling)
            {

                // Elements without children, and text or other non-element nodes at this level,
                // add nothing.
                if (fenode.NodeType == XmlNodeType.Element && fenode.HasChildNodes)
                {
                    fechildnode = fenode.FirstChild;
                    tag = new TagInfo();
                    while (fechildnode != null)
                    {
                        if (fechildnode.NodeType == XmlNodeType.Element)
                        {
                            string tagName = fechildnode.Name;
                            chtext = fechildnode.FirstChild;
                            // An empty element has no text child. For TagID this is recorded as an
                            // empty string so the tag still carries an ID; other empty fields keep
                            // their defaults.
                            if (chtext == null)
                            {
                                // null tag name
                                if (tagName == "TagID")
                                    tag.TagID = "";
                            }
                            else if (chtext.NodeType == XmlNodeType.Text)
                            {
                                string val = chtext.Value;
                                switch (tagName)
                                {
                                    case "TagID":
                                        tag.TagID = val;
                                        break;

                                    case "DiscoveryTime":
                                        tag.DiscoveryTime = val;
                                        break;

                                    case "LastSeenTime":
                                        tag.LastSeenTime = val;
                                        break;

                                    case "Antenna":
                                        tag.Antenna = int.Parse(val);
                                        break;

                                    case "ReadCount":
                                        tag.ReadCount = int.Parse(val);
                                        break;
                                    case "RxAntenna":
                                        tag.RxAntenna = int.Parse(val);
                                        break;
                                    case "TxAntenna":
                                        tag.TxAntenna = int.Parse(val);
                                        break;
                                    case "Protocol":
                                        // The number is cast straight to the enum, with no check
                                        // that it names a defined member.
                                        tag.Protocol = (RFIDProtocol)(int.Parse(val));
                                        break;

                                    case "D1":
                                        // D1 to D4 fill tag data slots 0 to 3.
                                        tag.InsertTagData(0, val);
                                        break;

                                    case "D2":
                                        tag.InsertTagData(1, val);
                                        break;

                                    case "D3":
                                        tag.InsertTagData(2, val);
                                        break;

                                    case "D4":
                                        tag.InsertTagData(3, val);
                                        break;

                                } /// </switch>

                            } /// </else if type is text node>

                            fechildnode = fechildnode.NextSibling;
                        }	/// </while fechild...>
                    }

                    // Every qualifying element adds a tag, even one whose children matched none of
                    // the names above.
                    alTags.Add(tag);    // append tag to arraylist
                    tag = null;
                }	/// </if has child nodes>
            } /// </for fe...>

            return alTags.Count;
        }

        /// <summary>
        /// Parses XML notificaton
        /// </summary>
        /// <param name="sNotification"></param>
        /// <param name="withTags"></param>
        /// <returns></returns>
        internal static NotifyInfo parseXmlNotificaton(string sNotification, bool withTags)
        {
            // Builds a NotifyInfo from an XML notification. Text before the first '<' is dropped,
            // so the input must contain a '<' or Substring(-1) throws. When the root is itself the
            // tag-list element, it is read as a bare list of tags. Any other root has its element
            // children read as header fields, with a nested tag-list element supplying the tags.
            // Returns null when the root has no children; XML errors are not caught here.
            NotifyInfo notifyInfo = null;

            ArrayList taglist = new ArrayList();

            int n = sNotification.IndexOf('<');
            string sTagsText = sNotification.Substring(n);

            // parse out the "body" (tag list)
            ArrayList body = new ArrayList(); // taken out of notification
            // The 'PreserveWhitespace' property specifies whether the XmlDocument preserves significant white space on load.
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false; //default is True so white space in the data is preserved.  False will ignore all whitespace
            // NUL removal and whitespace handling match ParseXMLTagList, for the same reasons.
            doc.LoadXml(sTagsText.Replace(chZero.ToString(), ""));  //Clear all the null characters");


            XmlNode root = doc.DocumentElement;

            if (root.HasChildNodes)
            {	/// <if type=Document Element>
                // Created as soon as the root has children, so a notification with only unknown
                // fields still returns an empty NotifyInfo rather than null.
                notifyInfo = new NotifyInfo();

                if (root.Name == "Alien-RFID-Tag-List")
                {
                    if (withTags)
                        parseXmlNotificatonTagList(root, ref taglist);
                }
                else
                {	/// <else reg notification>
                    // The loop below ends at the first child that is not an element. A comment or
                    // stray text between fields stops the reading of every field after it.
                    XmlNode child = root.FirstChild;
                    // loop through all the elements
                    for (; child != null && child.NodeType == XmlNodeType.Element; child = child.NextSibling)
                    {
                        string tagName = child.Name;
                        if (child.HasChildNodes)
                        {
                            // Each field's value is the Value of its first child, normally the
                            // text node. "continue" in the switch moves on to the next sibling
                            // through the for loop's step.
                            XmlNode chtext = child.FirstChild;

                            // take text
                            string val = chtext.Value;
                            switch (tagName)
                            {
                                case "ReaderName":
                                    notifyInfo.ReaderName = val;
                                    continue;

                                case "ReaderType":
                                    notifyInfo.ReaderType = val;
                                    continue;

                                case "IPAddress":
                                    notifyInfo.IPAddress = val;
                                    continue;

                                case "CommandPort":
                                    notifyInfo.CommandPort = val;
                                    continue;
                                case "Time":
                                    notifyInfo.Time = val;
                                    continue;
                                case "Reason":
                                    notifyInfo.Reason = val;
                                    continue;
                                case "StartTriggerLines":
                                    notifyInfo.StartTriggerLines = val;
                                    continue;
                                case "StopTriggerLines":
                                    notifyInfo.StopTriggerLines = val;
                                    continue;
                                case "MACAddress":
                                    notifyInfo.MACAddress = val;
                                    continue;
                                // A tag list nested among the header fields is read only when tags
                                // were requested.
                                case "Alien-RFID-Tag-List":
                                    // it's there, not empty
                                    if (child.HasChildNodes)
                                    {
                                        if (withTags)
                                            parseXmlNotificatonTagList(child, ref taglist);
                                    }
                                    continue;
                                default:
                                    continue; // ignore silently
                            }
                        } /// </if chtext not null>
                    }	/// </for child...>
                }	/// </else reg notification>
            } /// </if root has children>

            // taglist is created at the top and never set to null. With withTags true, TagList
            // therefore becomes an array that may be empty; with withTags false it is null.
            if (notifyInfo != null)
            {
                if (taglist != null && withTags != false)
                {
                    notifyInfo.TagList = (TagInfo[])taglist.ToArray(typeof(TagInfo));
                }
                else
                    notifyInfo.TagList = null;
            }	// nTagCount

            return notifyInfo;
        }

        /// <summary>
        /// Parse the notification with XML format.
        /// </summary>
        /// <param name="sNotification"></param>
        /// <param name="oNotifyInfo"></param>
        /// <returns>number of tags</returns>
        public static int ParseXMLNotification(string sNotification, out NotifyInfo oNotifyInfo)
        {
            // Tags are always requested here. The result is 0 when the root had no children or the
            // notification held no tags.
            oNotifyInfo = parseXmlNotificaton(sNotification, true);

            if (oNotifyInfo == null)
                return 0;

            if (oNotifyInfo.TagList == null)
                return 0;

            return oNotifyInfo.TagList.Length;
        }
        #endregion tag list

        /// <summary>
        /// Turns a multi-line settings reply, one "Name = value" per CRLF line, into a Hashtable of
        /// trimmed strings. Lines that are empty, start with '*', or contain "Error" anywhere
        /// (case-sensitive) are skipped. For "Name = Reader1" the key is "Name" and the value
        /// "Reader1". sSettings must not be null.
        /// </summary>
        public static Hashtable ParseReaderState(string sSettings)
        {
            Hashtable hashSettings;

            // The whole parse runs under moPadLock, which the other overload shares.
            lock (moPadLock)
            {
                hashSettings = new Hashtable();

                // proceed to parse it
                string crNotifyLf = sSettings.Replace("\r\n", "\0");
                // CRLF was replaced by NUL above, and NUL is the only separator used here.
                char[] sep = new char[1];
                sep[0] = chZero;
                string[] list = crNotifyLf.Split(sep);

                foreach (string settingString in list)
                {
                    if (settingString.Length > 0
                        && !settingString.StartsWith("*")
                        && settingString.IndexOf("Error") == -1)
                    {
                        // Only the first '=' divides key from value, so "A = b=c" gives key "A"
                        // and value "b=c".
                        int i = settingString.IndexOf("=");
                        string sKey = null;
                        string sValue = null;

                        int end = i;
                        if (i >= 0)
                        {
                            sKey = settingString.Substring(0, end).Trim();
                            sValue = settingString.Substring(i + 1).Trim();
                            try
                            {
                                // Hashtable.Add throws on a duplicate key, and the empty catch
                                // discards that exception, so the first occurrence of a key wins.
                                hashSettings.Add(sKey, sValue);
                            }
                            catch { }
                        }
                        else
                        {
                            try
                            {
                                // A line with no '=' becomes a key with a null value; repeats of
                                // it are dropped like any other duplicate.
                                hashSettings.Add(settingString.Trim(), null);
                            }
                            catch { }
                        }
                    }

                } /// </for settings string>
            }	/// </lock>

            return hashSettings;
        }

        // Parse the entire reader state string into a hashtable.
        public static Hashtable ParseReaderState(string sSettings, bool bDiscardHelpInfo)
        {
            // Works like the one-argument overload, except that with bDiscardHelpInfo a
            // parenthesised note in the key is cut off.
            Hashtable hashSettings;

            lock (moPadLock)
            {
                hashSettings = new Hashtable();

                // proceed to parse it
                string crNotifyLf = sSettings.Replace("\r\n", "\0");
                char[] sep = new char[1];
                sep[0] = chZero;
                string[] list = crNotifyLf.Split(sep);

                foreach (string settingString in list)
                {
                    if (settingString.Length > 0
                        && ! settingString.StartsWith("*")
                        && settingString.IndexOf("Error") == -1)
                    {
                        int i = settingString.IndexOf("=");
                        int j = settingString.IndexOf("(");
                        string sKey = null;
                        string sValue = null;

                        int end = i;
                        if (i >= 0)
                        {
                            // For "Timer(ms) = 500", '(' is at index 5 and '=' at index 10, so the
                            // key becomes "Timer" and the value "500". Without bDiscardHelpInfo
                            // the key is "Timer(ms)". A '(' after the '=', or at index 0, leaves
                            // the key ending at the '='.
                            if (j > 0)
                            {
                                if (bDiscardHelpInfo)
                                    end = (j < i ? j: i);
                            }
                            sKey = settingString.Substring(0, end).Trim();
                            sValue = settingString.Substring(i + 1).Trim();
                            try
                            {
                                hashSettings.Add(sKey, sValue);
                            }
                            catch { }
                        }
                        else
                        {
                            try
                            {
                                hashSettings.Add(settingString.Trim(), null);
                            }
                            catch { }
                        }
                    }

                } /// </for settings string>
            }	/// </lock>

            return hashSettings;
        }

        //... ParseAlienHeartbeat ........................................
        /* 
            Heartbeat is:
			<Alien-RFID-Reader-Notification>
				<Reader>
					<ReaderName>Doc-Test</ReaderName>		(factory default is null)
					<ReaderVersion>V3.2.1</ReaderVersion>
					<ReaderType>Alien-RFID-Reader-1</ReaderType>		(factory default is 'Alien_RR')
					<IPAddress>172.16.77.45</IPAddress>
					<CommandPort>23</CommandPort>
					<HeartbeatTime>60</HeartbeatTime>
					<MACAddress>00:02:2d:09:5f:d4</MACAddress>
				</Reader>
			</Alien-RFID-Reader-Notification>

		*/
        public static void ParseAlienHeartbeat(string sHeartbeat, out ReaderInfo oRI)
        {
            // Fills oRI from a heartbeat XML whose root's first child holds the reader fields. oRI
            // stays null when the XML fails to load or the root is empty. Every exception is
            // swallowed, so when int.Parse fails on a numeric field, oRI is returned holding only
            // the fields read before that one.
            string sChNode = "";
            string sChValue = "";

            oRI = null;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = false; //default is True so white space in the data is preserved.  False will ignore all whitespace
                // Clear all the null characters
                doc.LoadXml(sHeartbeat.Replace(chZero.ToString(), ""));

                XmlNode root = doc.DocumentElement;  //<Alien-RFID-Reader-Notification>
                if (root.HasChildNodes)
                {
                    // Fields are read from the root's first child only, so the reader element must
                    // come first; any later children of the root are not read. If that element has
                    // no children, oRI is returned empty.
                    XmlNode notifNode = root.FirstChild.FirstChild;  // the fields inside <Reader>

                    oRI = new ReaderInfo();

                    // Only element children are read; text lying directly under the reader element
                    // is ignored.
                    for (; notifNode != null; notifNode = notifNode.NextSibling)
                    {
                        if (notifNode.NodeType == XmlNodeType.Element) // non-text, non-atribute
                        {
                            /// <sNodeName = notifNode.Name>
                            sChNode = notifNode.Name;

                            if (notifNode.HasChildNodes)
                            {
                                XmlNode notifChildNode = notifNode.FirstChild;
                                if (notifChildNode.NodeType == XmlNodeType.Text)
                                {
                                    sChValue = notifChildNode.Value;

                                }	/// </sValue = nodechild.Value>
                            }	// /// </if node has childe>

                            // A field whose value is the empty string is not assigned.
                            if (sChValue != "")
                            {
                                switch (sChNode)
                                {
                                    case "ReaderName":
                                        oRI.Name = sChValue;
                                        break;
                                    case "ReaderType":
                                        oRI.Type = sChValue;
                                        break;
                                    case "IPAddress":
                                        oRI.IPAddress = sChValue;
                                        break;
                                    case "CommandPort":
                                        // CommandPort, HeartbeatTime and BaudRate must be
                                        // integers. A failure ends the whole parse through the
                                        // outer catch.
                                        oRI.TelnetPort = int.Parse(sChValue);
                                        break;
                                    case "HeartbeatTime":
                                        oRI.HeartBeatTime = int.Parse(sChValue);
                                        break;
                                    case "MACAddress":
                                        oRI.MACAddress = sChValue;
                                        break;
                                    case "BaudRate":
                                        oRI.BaudRate = int.Parse(sChValue);
                                        break;
                                    case "ReaderVersion":
                                        oRI.ReaderVersion = sChValue;
                                        break;
                                } /// </switch node name>
                            } /// </if sValue != "">
                        }	/// </if type is element>
                    } /// </for notifnode...>
                } /// </if XMLNode has childen>
            }
            catch (Exception)
            {

            }
        }

        // alien IO
        /*
         * IO: DI, Time: ##:##:##.###, NewState: #, IO #: #\r
         */
        public static AlienIOInfo[] ParseMultipleIOEvents(string sIOevent)
        {
            // Parses one or more IO events, text or XML, into an array in arrival order. Returns
            // null for null input or when no event could be parsed. A leading word such as "hostA"
            // in "hostA IO: DI, Data: 1" is split off first and written into MACAddress of every
            // event.
            if( sIOevent == null)
                return null;

            string sMac = null;
            int n;

            string buf = sIOevent.TrimStart();
            // The prefix exists only when the first space comes before the first comma. For "hostA
            // IO: DI, Data: 1" the space is at 5 and the comma at 12, so n is 5 and "hostA" is
            // taken. XML input, input with no comma, or a first space after the first comma gives
            // n = -1 and no prefix.
            if (buf.StartsWith("<") || buf.IndexOf(" ") > buf.IndexOf(","))
                n = -1;
            else
                n = buf.IndexOf(" ");

            if (n >= 0)
            {
                sMac = buf.Substring(0, n);
            }

            // skip any blank
            string s = buf.Substring(n + 1).Trim().Replace("\0", "");

            // s is everything after the prefix, or all of buf when n is -1, trimmed and with NULs
            // removed.
            Queue<AlienIOInfo> ioInfoList = null;
            
            // XML is chosen by a '<' anywhere in the original input, not only at its start.
            if( sIOevent.IndexOf("<") != -1 )
                ioInfoList = parseXMLAlienIOEvents(s);
            else
                ioInfoList = parseTextAlienIOEvents(s);

            AlienIOInfo[] aInfoList = null;
            if (ioInfoList != null && ioInfoList.Count > 0)
            {
                aInfoList = new AlienIOInfo[ioInfoList.Count];
                // Draining the queue keeps arrival order. A prefix overwrites any MACAddress that
                // the event body itself set.
                for (int i = 0; ioInfoList.Count > 0; i++)
                {
                    aInfoList[i] = ioInfoList.Dequeue();
                    if (sMac != null)
                    {
                        aInfoList[i].MACAddress = sMac;
                    }
                }
            }

            return aInfoList;
        }

        /// <summary>
        /// Parses 1 Alien IO event.  Multiple events are parsed using ParseMultipleIOEvents()
        /// </summary>
        /// <param name="sIOevent"></param>
        /// <returns></returns>
        public static AlienIOInfo ParseAlienIOEvent(string sIOevent)
        {
            // Uses the same prefix handling and format choice as ParseMultipleIOEvents, but
            // returns only the first event. Null input, or input with no parsable event, gives
            // null.
            AlienIOInfo info = null;

            if (sIOevent != null)
            {

                string sMac = null;
                int n;

                string buf = sIOevent.TrimStart();
                if (buf.StartsWith("<") || buf.IndexOf(" ") > buf.IndexOf(","))
                    n = -1;
                else
                    n = buf.IndexOf(" ");

                if (n >= 0)
                {
                    sMac = buf.Substring(0, n);
                }

                // skip any blank
                string s = buf.Substring(n + 1).Trim().Replace("\0", "");

                Queue<AlienIOInfo> ioInfoList = null;
                if (sIOevent.IndexOf("<?xml version=\"1.0\" encoding=\"UTF-8\"?>") >= 0 || sIOevent.IndexOf("<") != -1)
                    ioInfoList = parseXMLAlienIOEvents(s);
                else
                    ioInfoList = parseTextAlienIOEvents(s);

                if (ioInfoList != null && ioInfoList.Count > 0)
                {
                    // Events after the first are discarded with the queue.
                    info = ioInfoList.Dequeue();
                }

                if (info != null && sMac != null)
                {
                    info.MACAddress = sMac;
                }
            }
            return info;
        }	/// </parseAlienEvent>

        /// <summary>
        /// Builds one IO event per element child of a synthetic root. Type, Time, Data and
        /// MACAddress come from each event's child elements. Any exception is logged and null is
        /// returned, dropping any events already read.
        /// </summary>
        private static Queue<AlienIOInfo> parseXMLAlienIOEvents(string sInput)
        {
            if (sInput == null )
                return null;

            Queue<AlienIOInfo> ioQueue = new Queue<AlienIOInfo>();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = false; //default is True so white space in the data is preserved.  False will ignore all whitespace
                // The wrapper root lets input holding several top-level event elements form a
                // single well-formed document.
                string sXml = "<MULTIPLE-IOs>" + sInput + "</MULTIPLE-IOs>";
                //Clear all the null characters
                doc.LoadXml(sXml.Replace("\0", ""));

                XmlNode root = doc.DocumentElement;  //<MULTIPLE-IOs>
                if (root.HasChildNodes)
                {
                    XmlNode ioNode = root.FirstChild;

                    // This loop and the inner one both stop at the first node that is not an
                    // element, so text between events ends the reading.
                    for (; ioNode != null && ioNode.NodeType == XmlNodeType.Element; ioNode = ioNode.NextSibling)
                    {
                        AlienIOInfo item = new AlienIOInfo();

                        XmlNode ioPropertyNode,  ioValNode = null;
                        ioPropertyNode = ioNode.FirstChild;
                        while (ioPropertyNode != null && ioPropertyNode.NodeType == XmlNodeType.Element)
                        {
                            string sPropertyName = ioPropertyNode.Name;
                            if (ioPropertyNode.HasChildNodes)
                            {
                                ioValNode = ioPropertyNode.FirstChild;

                                // The value is the first child's Value, normally the text node.
                                string sValueName = ioValNode.Value;

                                // get the io type
                                switch (sPropertyName)
                                {
                                    case "Type":
                                        // A Type other than DI or DO leaves IOType at its default.
                                        if (sValueName == "DI")
                                            item.IOType = eIOType.DI;
                                        else if (sValueName == "DO")
                                            item.IOType = eIOType.DO;
                                        break;
                                    case "Time":
                                        item.Time = sValueName;
                                        break;
                                    case "Data":
                                        item.Value = sValueName;
                                        break;
                                    case "MACAddress":
                                        item.MACAddress = sValueName;
                                        break;
                                }   /// </switch sPropertyName>
                            }	/// </if has child nodes>

                            ioPropertyNode = ioPropertyNode.NextSibling;
                        }	/// </while ioPropertyNode...>

                        // Every event element is queued, even when none of its children matched a
                        // name above.
                        ioQueue.Enqueue(item);
                    }	/// </for ioNode...>
                }	/// </if root has child nodes>
            }
            catch (Exception e)
            {
                // One bad event discards the whole batch, because the queue is replaced by null.
                AlienLog.WriteLine(true, "Exception in 'parseXMLAlienIOEvents(): " + e.Message);
                ioQueue = null;
            }
            return ioQueue;
        }

        // Text format:
        //00:02:2d:33:75:af IO: DI, Time: 2000-01-03 07:25:08.426, NewState: 1, IO #: 1
        // OR
        // 192.168.2.31 IO: DI, Time: 2000-01-01 21:02:36.563, Data: 1
        // 192.168.2.31 IO: DI, Time: 2011-11-23 11:35:10.253, Data: 1, MACAddress: 00:02:2d:51:b3:06
        private static Queue<AlienIOInfo> parseTextAlienIOEvents(string sIOevents)
        {
            // Parses one event per '\n'-separated line, each line a comma-separated list of
            // "Token: value" pairs. Only the tokens IO, Time, Data and MACAddress are accepted. An
            // IO value other than DI or DO, a pair without ':', or any other token logs the
            // problem and returns null for the whole input. Exceptions are logged and also give
            // null.
            if (sIOevents == null)
                return null;

            Queue<AlienIOInfo> queue = new Queue<AlienIOInfo>();
            // Splitting on '\n' leaves a trailing '\r' on each line; the Trim of every pair below
            // removes it.
            string[] sEvents = sIOevents.Split('\n');   // split each string at the line feed (\r - \n)

            try
            {
                for (int i = 0; i < sEvents.Length; i++)
                {
                    // Empty pieces, such as the one after a final '\n', are skipped.
                    if (String.IsNullOrEmpty(sEvents[i]) || sEvents[i] == "\0")
                        continue;

                    AlienIOInfo item = new AlienIOInfo();
                    // Pairs are separated by commas, so no value can itself contain a comma.
                    foreach (string s in sEvents[i].Split(','))
                    {
                        string s1 = s.Trim();
                        if (String.IsNullOrEmpty(s1) || s1 == "\0")
                            continue;
                                                
                        if (s1.Length <= 0)
                        {
                            AlienLog.WriteLine(true, "Invalid IO format1: " + sIOevents);
                            return null;
                        }

                        // Only the first ':' divides token from value. "Time: 2000-01-01
                        // 21:02:36.563" gives token "Time" and value "2000-01-01 21:02:36.563".
                        int idx = s1.IndexOf(":");
                        if (idx == -1)
                        {
                            AlienLog.WriteLine(true, "Invalid IO format2: " + sIOevents);
                            return null;
                        }

                        string sToken = s1.Substring(0, idx).Trim();
                        string sValue = s1.Substring(idx + 1).Trim();

                        // Tokens are matched exactly and case-sensitively.
                        switch (sToken)
                        {
                            case "IO":
                                if (sValue == "DI")
                                    item.IOType = eIOType.DI;
                                else if (sValue == "DO")
                                    item.IOType = eIOType.DO;
                                else
                                {
                                    AlienLog.WriteLine(true, "Invalid IO type: " + sValue);
                                    return null;
                                }
                                break;

                            case "Time":
                                item.Time = sValue;
                                break;

                            case "Data":
                                item.Value = sValue;
                                break;

                            case "MACAddress":
                                item.MACAddress = sValue;
                                break;
                            default:
                                AlienLog.WriteLine(true, "Unknown IO format: " + sValue);
                                return null;
                        }   /// </if sToken>

                    }	/// </for string...>

                    // Each non-empty line yields one event, even one holding only a single pair.
                    queue.Enqueue(item);
                }	// for sEvents

            }
            catch (Exception e)
            {
                AlienLog.WriteLine(true, "Exception in parseTextAlienIOEvent(): " + e.Message);
                queue = null;
            }
            return queue;
        }



        /// <summary>
        /// Parses one tag in the standard text or XML form. Input with no '&lt;' and no "Tag" gives
        /// null. With a '&lt;', the text is loaded as XML and its root element is read by
        /// parseXMLTagData, and any failure gives null. Otherwise parseTextTagString reads the
        /// text, and a bad number there throws to the caller.
        /// </summary>
        public static TagInfo ParseTagData(string msg)
        {	/// </parseTagData calback>
            if (msg == null)
                return null;

            if (msg.IndexOf("<") == -1)
            {
                if (msg.IndexOf("Tag") == -1)
                    return null;
            }

            TagInfo tag = null;
            // Format detection uses msg, but parsing uses this trimmed copy with NULs removed.
            string s = msg.Trim().Replace("\0", "");
            if (msg.IndexOf("<") != -1)
            {
                XmlNode tagdata_node = null;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = false; //default is True so white space in the data is preserved.  False will ignore all whitespace
                    doc.LoadXml(s);  //Clear all the null characters");

                    tagdata_node = doc.DocumentElement;

                    // The root element itself is read as the tag, so the XML must be a single tag
                    // element rather than a list of tags.
                    tag = parseXMLTagData(tagdata_node);
                }
                catch { }
            }
            else
            {
                tag = parseTextTagString(s);
            }

            return tag;
        }

        /// <summary>
        /// With a format string the tag goes through ParseCustomTag; with null it falls back to the
        /// standard forms.
        /// </summary>
        public static TagInfo ParseTagData(string customFormat, string msg)
        {
            if (msg == null)
                return null;

            TagInfo tag = null;

            if (customFormat != null)
            {
                // from 1.3 (6/21/2010) on the user can send custom format which tells how to parse 
                tag = ParseCustomTag(customFormat, msg);
            }
            else
            {
                tag = ParseTagData(msg);
            }

            return tag;
        }

        /// <summary>
        /// Builds a TagInfo from a tag element's child elements. Returns null when the node is not
        /// an element or has no children. Field handling matches parseXmlNotificatonTagList, and
        /// int.Parse failures throw to the caller. xnodeTag must not be null.
        /// </summary>
        private static TagInfo parseXMLTagData(XmlNode xnodeTag)
        {
            TagInfo tag = null;
            XmlNode xtext;
            XmlNode xnChild = null;

            if (xnodeTag.NodeType == XmlNodeType.Element && xnodeTag.HasChildNodes)
            {
                xnChild = xnodeTag.FirstChild;
                tag = new TagInfo();
                for(; xnChild != null; xnChild = xnChild.NextSibling)
                {
                    if (xnChild.NodeType == XmlNodeType.Element)
                    {
                        string sCh = xnChild.Name;

                        xtext = xnChild.FirstChild;
                        // An empty TagID element records "" so the tag still carries an ID.
                        if (xtext == null)
                        {
                            // null tag node
                            if (sCh == "TagID")
                                tag.TagID = "";
                        }
                        else if (xtext.NodeType == XmlNodeType.Text)
                        {
                            string txtValue = xtext.Value;

                            if (txtValue != "")
                            {
                                switch (sCh)
                                {
                                    case "TagID":
                                        tag.TagID = txtValue;
                                        break;
                                    case "DiscoveryTime":
                                        tag.DiscoveryTime = txtValue;
                                        break;
                                    case "LastSeenTime":
                                        tag.LastSeenTime = txtValue;
                                        break;
                                    case "Antenna":
                                        tag.Antenna = int.Parse(txtValue);
                                        break;
                                    case "ReadCount":
                                        tag.ReadCount = int.Parse(txtValue);
                                        break;
                                    case "RxAntenna":
                                        tag.RxAntenna = int.Parse(txtValue);
                                        break;
                                    case "TxAntenna":
                                        tag.TxAntenna = int.Parse(txtValue);
                                        break;
                                    case "Protocol":
                                        tag.Protocol = (RFIDProtocol)(int.Parse(txtValue));
                                        break;
                                    case "D1":
                                        tag.InsertTagData(0, txtValue);
                                        break;
                                    case "D2":
                                        tag.InsertTagData(1, txtValue);
                                        break;
                                    case "D3":
                                        tag.InsertTagData(2, txtValue);
                                        break;
                                    case "D4":
                                        tag.InsertTagData(3, txtValue);
                                        break;
                                }
                            }	/// <if valex...>
                        }	/// </else if it's a text node...>
                    }	/// <if child type is element...>
                }	/// </for child...>
            }
            return tag;
        }

        /// <summary>
        /// Parse tag string for 'standard' formats only
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static TagInfo parseTextTagString( string msg)
        {
            // Splits the line at commas and each piece at its first ':'; the token is trimmed but
            // the value is not. "Tag:E200 1234, Ant:0, Count:3" gives TagID "E200 1234", Antenna 0
            // and ReadCount 3, while " Last:10:49:35.214" gives "10:49:35.214". Unknown tokens are
            // ignored and an object is always returned.
            TagInfo info = new TagInfo();
            ListDictionary dictionary = new ListDictionary();
            
            foreach (string s in msg.Split(','))
            {
                int i = s.IndexOf(":");
                // i > 0 skips pieces that have no ':' or that start with one.
                if (i > 0)
                {
                    string sToken = s.Substring(0, i).Trim();
                    string sValue = s.Substring(i + 1);

                    switch (sToken)
                    {
                        case "Tag":
                            info.TagID = sValue;
                            break;
                        case "Disc":
                            info.DiscoveryTime = sValue;
                            break;
                        case "Last":
                            info.LastSeenTime = sValue;
                            break;
                        case "Count":
                            // int.Parse accepts the untrimmed value because its default style
                            // allows surrounding white space. Non-numeric text throws out of this
                            // method.
                            info.ReadCount = int.Parse(sValue);
                            break;
                        case "Ant":
                            info.Antenna = int.Parse(sValue);
                            break;
                        case "CRC":
                            info.TagCRC = sValue;
                            break;
                        case "RxAnt":
                            info.RxAntenna = int.Parse(sValue);
                            break;
                        case "TxAnt":
                            info.TxAntenna = int.Parse(sValue);
                            break;
                        case "Proto":
                            info.Protocol = (RFIDProtocol)int.Parse(sValue);
                            break;
                        case "D1":
                            info.InsertTagData(0, sValue);
                            break;
                        case "D2":
                            info.InsertTagData(1, sValue);
                            break;
                        case "D3":
                            info.InsertTagData(2, sValue);
                            break;
                        case "D4":
                            info.InsertTagData(3, sValue);
                            break;
                    }	/// </select sToken>
                }	/// </foreach s in...>
            }
            return info;
        }

        private static string[] getTagDataArray(ListDictionary dictionary)
        {
            string[] names = null;
            if (dictionary.Count > 0)
            {
                ArrayList al = new ArrayList();
                string sKey;

                // For i from 0 upward, collects the values whose key ends in the string i + 1.
                // Keys "D2" and "D1" are therefore gathered with the D1 value first, then the D2
                // value.
                for (int i = 0; i < dictionary.Count; i++)
                {

                    foreach (object key in dictionary.Keys)
                    {
                        sKey = (string)key;
                        if (sKey.EndsWith((i + 1).ToString()))
                        {
                            al.Add(dictionary[key]);
                        }
                    }
                }
                names = al.ToArray() as string[];
            }
            return names;
        }

        // User tag format: %i, %a, %d %t, %p, %l
        // Should have been: %i, %a, %d, %t, %p, %l
        // Cannot allow comma, need some other separator
        // fix for 3.4:
        //%i, %a, %D %T, %p, %I
        private static TagInfo parseMyCustomTagData(string msg)
        {
            // Parses the comma form "%i, %a, %D %T, %p, %l" by position: 0 tag ID, 1 antenna, 2
            // read count or time, 3 protocol number, 4 PC word. Fewer than five fields throws.
            // Each field is otherwise parsed in its own try, so a bad field keeps its default.
            TagInfo tagInfo = null;
            string sTag = msg.Trim();
            // %i, %a, %d %t, %p, %l
            // TagID, Antenna, tagreadCount/Last, proto, PCword
            string[] tokens = sTag.Split(',');
            // For example, "E200, 0, 3, 2" has only four fields and throws here.
            if (tokens.Length < 5)
            {
                throw new Exception("Unexpected tag format: " + msg + ".  Must be '%i, %a, %D %T, %p, %l'");
            }
            tagInfo = new TagInfo();

            // the tag id
            try
            {
                tagInfo.TagID = tokens[0].Trim();
            }
            catch { }

            // the antenna
            try
            {
                tagInfo.Antenna = int.Parse(tokens[1].Trim());
            }
            catch { }

            // # of tags read if %d
            // time of read if %t
            try
            {
                // A field containing ':' is taken as a time and stored whole as LastSeenTime, so
                // "5 10:49:35" is stored as it stands. Otherwise the field must be an integer read
                // count.
                if (tokens[2].IndexOf(":") != -1)
                {
                    // time
                    tagInfo.LastSeenTime = tokens[2].Trim();
                }
                else
                    // int
                {
                    try
                    {
                        tagInfo.ReadCount = int.Parse(tokens[2].Trim());
                    }
                    catch { }
                }
            }
            catch { }

            // proto #
            try
            {
                // Only "0", "1" and "2" set Protocol; any other text keeps the default.
                switch (tokens[3].Trim())
                {
                    case "0":
                        tagInfo.Protocol = RFIDProtocol.enumEPCglobalC0;
                        break;
                    case "1":
                        tagInfo.Protocol = RFIDProtocol.enumEPCglobalC1;
                        break;
                    case "2":
                        tagInfo.Protocol = RFIDProtocol.enumEPCglobalG2;
                        break;
                }
            }
            catch { }

            // pcword
            // 3.4.0, enforce this only for Gen2 tags
            if (tagInfo.Protocol == RFIDProtocol.enumEPCglobalG2)
            {
                try
                {
                    // The field is read as a decimal integer here, unlike the hexadecimal PCWORD
                    // field in ParseCustomTag.
                    if (tokens[4].Trim() != "%l")	/// make sure %p was in %p format.  If we put %l, don't expect it back
                    {
                        int val = int.Parse(tokens[4].Trim());

                        // The low 9 bits become nine bytes of 0 or 1, lowest bit first, and NSI is
                        // their hex pairs joined by spaces. The value 5 gives "01 00 01 00 00 00
                        // 00 00 00". This bit order holds on a little-endian machine, where
                        // BitConverter.GetBytes puts the low byte first.
                        BitArray ba = new BitArray(BitConverter.GetBytes(val));
                        byte[] barr = new byte[9];

                        for (int i = 0; i < 9; i++)
                            barr[i] = (byte)(ba[i] ? 1 : 0);

                        tagInfo.NSI = System.BitConverter.ToString(barr).Replace("-", " ");
                    }
                }
                catch (Exception exp)
                {
                    // The failure is logged, and the tag is still returned without NSI.
                    AlienLog.WriteLine(true, "'parseMyCustomTagData()' with msg: \r\n" + msg + " caught exception : " + exp.Message);
                }
            }
            return tagInfo;
        }

        /// <summary>
        /// Parses each non-empty CRLF line with ParseCustomTag and returns the non-null results, or
        /// null when there are none. taglist must not be null, and an exception from ParseCustomTag
        /// ends the whole call.
        /// </summary>
        public static TagInfo[] ParseCustomTagList(string customFormat, string taglist)
        {
            ArrayList alTags = new ArrayList();

            // split at CRLF

            string[] sa = taglist.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            TagInfo ti;
            if (sa != null)
            {
                for (int i = 0; i < sa.Length; i++)
                {
                    // parse the tag
                    ti = ParseCustomTag(customFormat, sa[i]);
                    // Lines that give null, such as "no tag" lines, are dropped.
                    if (ti != null)
                        alTags.Add(ti);
                }
            }
            TagInfo[] taginfolist = null;
            if (alTags.Count > 0)
                taginfolist = alTags.ToArray(typeof(TagInfo)) as TagInfo[];

            return taginfolist;

        }
        /// <summary>
        /// Parses one tag line against a user format; text containing "no tag" in any case gives
        /// null. Without any '$' in the format, the positional parser parseMyCustomTagData is used.
        /// Otherwise ${NAME} fields are read left to right, each ending at the literal text that
        /// follows it in the format and the last ending at the line's CRLF. Values that fail to
        /// parse are left unset without error.
        /// </summary>
        public static TagInfo ParseCustomTag(string customFormat, string tag)
        {
            string sTag = tag;

            // clear null characters
            if (sTag.ToLower().IndexOf("no tag") != -1)
                return null;	// return if no tag.

            // NULs are removed only when the line ends with one, and in that case every NUL goes.
            if (sTag.EndsWith("\0"))
                sTag = sTag.Replace("\0", "");
            // Appending a CRLF gives the last field an end marker to search for.
            if (!sTag.EndsWith("\r\n"))
                sTag += "\r\n";

            TagInfo tagInfo = null;

            // user made no use of the $ format, so we will just use the "standard" way - %i, %a, %D %T, %p, %l
            if (customFormat.IndexOf("$") == -1)
            {
                try
                {
                    // This path receives the original tag argument, not the cleaned sTag. Any
                    // exception from it is rethrown as a new Exception naming both the tag and the
                    // format.
                    tagInfo = parseMyCustomTagData(tag);
                }
                catch
                {
                    throw new Exception("Can't parse tag: " + sTag + ".  Invalid tag custom format: " + customFormat);
                }
                return tagInfo;
            }


            // seperatorVal holds each field name and seperator the literal text after it, at
            // matching indexes.
            ArrayList seperator = new ArrayList();
            ArrayList seperatorVal = new ArrayList();

            //now split it into $format.  
            // Splitting on '$' gives literal text first, then pieces shaped "{VAR}delim". For
            // "Tag:${TAGID}, ${TX}" the pieces are "Tag:", "{TAGID}, " and "{TX}". TAGID ends at
            // ", " and TX takes the rest.
            string[] sc = customFormat.Split('$');

            // A piece not starting with '{' is literal text, and its length is cut from the front
            // of sTag without comparing characters. A format starting with '$' gives an empty
            // first piece that cuts nothing. Text between two fields is never cut here; it stays
            // as the earlier field's delimiter.
            for (int i = 0; i < sc.Length; i++)
            {
                // save the seperators: anything in between the $ sign wll be saved in the seperator and and the next $ sign or 'end of string for later processing'
                if (!sc[i].StartsWith("{"))
                {
                    // extract text if not actual 'var'.  Extract however many chars sTag has
                    sTag = sTag.Substring(sc[i].Length);
                    continue;
                }
                else
                {
                    // Each field piece must contain '}'. Without one, j is -1 and Substring throws
                    // ArgumentOutOfRangeException.
                    int j = sc[i].IndexOf("}");
                    seperatorVal.Add(sc[i].Substring(1, j - 1));
                    seperator.Add(sc[i].Substring(j + 1));
                }
            }

            // A line that held nothing beyond the literal prefix gives null.
            if (sTag.Trim().Length == 0)
                return null;

            tagInfo = new TagInfo();

            // go through and save whatever we can

            for (int i = 0; i < seperator.Count; i++)
            {
                // When the data runs out before the format does, the remaining fields are left
                // unset.
                if (sTag.Trim().Length == 0)
                    break;

                int indx = -1;
                string cVar = seperatorVal[i] as string;
                string cDelim = seperator[i] as string;

                // The last field ends at the appended CRLF, whatever its delimiter; earlier fields
                // end at the first occurrence of their delimiter. With format "Tag:${TAGID},
                // ${TX}" and line "Tag:E200 1234, 3", TAGID ends at ", " (index 9) giving "E200
                // 1234" and leaving "3\r\n", then TX ends at the CRLF giving "3". An empty
                // delimiter between two fields matches at index 0 and gives the first field an
                // empty value.
                if (i == seperator.Count - 1)
                    indx = sTag.IndexOf("\r\n");
                else
                    indx = sTag.IndexOf(cDelim);
                // A missing delimiter logs the problem and returns null, discarding the fields
                // already read.
                if (indx < 0)
                {
                    AlienLog.WriteLine(true, "'ParseCustomTag()' failed to parse tag: " + tag + ".\r\nText '" + cDelim + "' not found within sTag '" + sTag + "' for token '" + cVar + "'");
                    return null;
                }
                // Values are trimmed, and sTag then advances past the value and its delimiter.
                string val = sTag.Substring(0, indx).Trim();

                // advance the string now
                sTag = sTag.Substring(indx + cDelim.Length);

                // ok, we have the current value, go for it
                if (cVar.StartsWith("TAGID"))
                {
                    // Any field name that starts with TAGID is treated as the tag ID.
                    tagInfo.TagID = val;
                }
                else switch (cVar)
                    {

                        // put TX first - the %a.  If %p adds TX to the mix, it will override
                        case "TX":
                            try
                            {
                                int tx = 0;

                                // TX sets both TxAntenna and Antenna. A non-integer value changes
                                // neither.
                                if (int.TryParse(val, out tx))
                                {
                                    tagInfo.TxAntenna = tx;
                                    tagInfo.Antenna = tx;
                                }
                            }
                            catch { }
                            break;
                        case "RX":
                            try
                            {
                                tagInfo.RxAntenna = int.Parse(val);
                            }
                            catch { }
                            break;
                        case "COUNT":
                            try
                            {
                                tagInfo.ReadCount = int.Parse(val);
                            }
                            catch { }
                            break;
                        case "DATE1":
                            try
                            {
                                // DateTime.Parse, using the current culture, only validates the
                                // text; the value is stored as given, and text it rejects is
                                // skipped by the catch.
                                DateTime.Parse(val);

                                // Date and time are combined in DiscoveryTime whatever their order
                                // in the format. The date goes in front and the time after, so a
                                // date d and a time t give "d t" either way.
                                if (tagInfo.DiscoveryTime != null)
                                    tagInfo.DiscoveryTime = (val + " " + tagInfo.DiscoveryTime);
                                else
                                    tagInfo.DiscoveryTime = val;
                            }
                            catch { }

                            break;
                        case "TIME1":
                            try
                            {
                                DateTime.Parse(val);

                                if (tagInfo.DiscoveryTime != null)
                                    tagInfo.DiscoveryTime = tagInfo.DiscoveryTime + " " + val;
                                else
                                    tagInfo.DiscoveryTime = val;
                            }
                            catch { }


                            break;
                        // DATE2 and TIME2 build LastSeenTime in the same way as DATE1 and TIME1
                        // build DiscoveryTime.
                        case "DATE2":
                            try
                            {
                                DateTime.Parse(val);

                                if (tagInfo.LastSeenTime != null)
                                    tagInfo.LastSeenTime = (val + " " + tagInfo.LastSeenTime);
                                else
                                    tagInfo.LastSeenTime = val;
                            }
                            catch { }


                            break;
                        case "TIME2":
                            try
                            {
                                DateTime.Parse(val);

                                if (tagInfo.LastSeenTime != null)
                                    tagInfo.LastSeenTime = tagInfo.LastSeenTime + " " + val;
                                else
                                    tagInfo.LastSeenTime = val;
                            }
                            catch { }

                            break;

                        // this is the ask for the protocol number 0, 1 or 2
                        case "PROTO#":
                            {
                                // PROTO# needs exactly "0", "1" or "2". PROTO below looks only at
                                // the last character, so any value ending in "2" gives
                                // enumEPCglobalG2.
                                switch (val)
                                {
                                    case "0":
                                        tagInfo.Protocol = RFIDProtocol.enumEPCglobalC0;
                                        break;
                                    case "1":
                                        tagInfo.Protocol = RFIDProtocol.enumEPCglobalC1;
                                        break;
                                    case "2":
                                        tagInfo.Protocol = RFIDProtocol.enumEPCglobalG2;
                                        break;
                                }
                            }
                            break;
                        /// this is the ask for the 'string' proto tag 0,1,2
                        case "PROTO":
                            {
                                if (val.EndsWith("0"))
                                {
                                    tagInfo.Protocol = RFIDProtocol.enumEPCglobalC0;
                                }
                                else if (val.EndsWith("1"))
                                {
                                    tagInfo.Protocol = RFIDProtocol.enumEPCglobalC1;
                                }
                                else if (val.EndsWith("2"))
                                {
                                    tagInfo.Protocol = RFIDProtocol.enumEPCglobalG2;
                                }
                            }
                            break;

                        // both %p and %l are ncoded the same way 
                        case "IDLEN":
                        case "PCWORD":
                            if (val != null && val.Length > 0)
                            {
                                try
                                {
                                    // The value is hexadecimal, and NSI keeps its low 9 bits as
                                    // uppercase hex. "30FF" gives PcWord 0x30FF and NSI "FF";
                                    // "3100" gives NSI "100". Invalid hex leaves both unset.
                                    int n = int.Parse(val, System.Globalization.NumberStyles.HexNumber);
                                    /// this is a full PC word
                                    tagInfo.PcWord = n;
                                    // NSI is the lower 9 bits
                                    int pc = (n & 0x1FF);
                                    tagInfo.NSI = string.Format("{0:X}", pc);
                                }
                                catch { }
                            }

                            break;
                        case "SPEED":
                            try
                            {
                                // double.Parse here and float.Parse for FREQ use the current
                                // culture's decimal separator. Unparsable text leaves the field
                                // unset.
                                tagInfo.Speed = double.Parse(val);
                            }
                            catch { }
                            break;
                        case "RSSI":
                            try
                            {
                                tagInfo.RSSI = double.Parse(val);
                            }
                            catch { }
                            break;
                        case "DIR":
                            // DIR and the NAME, HOST, IP and MAC fields below are stored as raw
                            // text, unvalidated.
                            tagInfo.Direction = val;
                            break;

                        // %D[1-4]
                        case "G2DATA1":
                        case "G2DATA2":
                        case "G2DATA3":
                        case "G2DATA4":
                            try
                            {
                                // The digit after "G2DATA" picks the slot, so G2DATA3 goes to slot
                                // 2.
                                tagInfo.InsertTagData(int.Parse(cVar.Substring(6)) - 1, val);
                            }
                            catch { }
                            break;
                        /// notification entries
                        case "NAME":
                            tagInfo.ReaderName = val;
                            break;
                        case "HOST":
                            tagInfo.HostName = val;
                            break;
                        case "IP":
                            tagInfo.IPAddress = val;
                            break;
                        case "MAC":
                            tagInfo.MAC = val;
                            break;

                        // freq 
                        case "FREQ":
                            try
                            {
                                tagInfo.Frequency = float.Parse(val);
                            }
                            catch { }
                            break;
                    }	// select cVar

            }	/// <for j...>

            return tagInfo;
        }


        /// <summary>
        /// This looks in registry for available COM ports.  
        /// </summary>
        /// <returns></returns>
        public static string[] GetRegistryComs()
        {
            // Returns the value data under HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\SERIALCOMM, where
            // Windows lists serial port names. Entries whose value name contains "MODEM", in any
            // case, are skipped.
            RegistryKey csLocalMachine = Registry.LocalMachine;
            string[] sValueData = null;
            RegistryKey csSubKey;

            string[] sValueNames;

            string sKey = "HARDWARE\\DEVICEMAP\\SERIALCOMM";

            // The key is opened read-only. When it cannot be opened, OpenSubKey gives null and so
            // does this method.
            csSubKey = csLocalMachine.OpenSubKey(sKey, false);
            if (csSubKey == null)
                return null;

            //how many values
            int count = csSubKey.ValueCount;
            // The array is sized to hold every value, so each skipped modem entry leaves a null at
            // the end. With three values, one of them a modem, the result is two port names
            // followed by null.
            sValueData = new string[count];

            sValueNames = csSubKey.GetValueNames();
            // there may be a "RasModem" entry which is not serial.
            int index = 0;
            foreach (string name in sValueNames)
            {
                if (name.ToUpper().IndexOf("MODEM") == -1)
                {
                    sValueData[index] = (string)csSubKey.GetValue(name);
                    index++;
                }
            }

            csSubKey.Close();
            csLocalMachine.Close();

            return sValueData;
        }

        /// <summary>
        /// Emulate "Redim" with a byte array.  
        /// </summary>
        /// <param name="orig">array to be resized. index must be saved by caller</param>
        /// <param name="newsize">new array size</param>
        /// <returns>the redim'ed array</returns>
        internal static byte[] redim(byte[] orig, int newsize)
        {
            // Returns a new array of newsize holding orig's bytes from index 0, followed by zeros.
            // newsize must be at least orig.Length or CopyTo throws ArgumentException, so the
            // array can only grow.
            byte[] newarray = new byte[newsize];

            orig.CopyTo(newarray, 0);

            return newarray;
        }
        /// <summary>
        /// Works like redim, for strings; the added slots are null.
        /// </summary>
        internal static string[] redimStrings(string[] orig, int newsize)
        {
            string[] newarray = new string[newsize];
            orig.CopyTo(newarray, 0);

            return newarray;
        }


        // convert eG2Bank enum to a string
        internal static string convertBank2String(eG2Bank bank)
        {
            // Maps a memory bank to its digit string: RESERVED "0", EPC "1", TID "2", USER "3".
            // Any other value gives null.
            string sRet = null;
            switch (bank)
            {
                case eG2Bank.RESERVED:
                    sRet = "0";
                    break;
                case eG2Bank.EPC:
                    sRet = "1";
                    break;
                case eG2Bank.TID:
                    sRet = "2";
                    break;
                case eG2Bank.USER:
                    sRet = "3";
                    break;
            }

            return sRet;
        }
    }
}
