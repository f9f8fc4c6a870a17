/*
 * Merges two XML parameter lists whose root children are keyed by their Type attribute. Run loads
 * the current and the new list, pairs children with equal Type, keeps the current ones whose
 * serialized XML differs and reports each to the form through the events. MergeAndSave then asks
 * the form which Types to merge and copies every new child into a fresh document, replacing the
 * sets of flagged ones with the current UserDefined sets. Save keeps the current file under a
 * timestamped name, writes the result at its path and deletes the new file. Run must come before
 * MergeAndSave, which reads the documents and list that Run fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Xml.XPath;
using System.IO;

namespace XMLMerge
{
    public class LogicPerformance
    {
        public delegate void InfoSend(string str);
        public event InfoSend onSendInfo;
        public event InfoSend onSendStatus;
        public delegate void PerformStep();
        public event PerformStep onStep;
        /// <summary>
        /// Callers may pass only max and overload; Run does so, leaving step 1, minimum 0 and value
        /// 0.
        /// </summary>
        public delegate void SetProgressSettings(int max, bool overload, int step = 1, int min = 0, int val = 0);
        public event SetProgressSettings onSetBarSettings;
        /// <summary>
        /// Pulls the MergeContainer entries from the handler; without one, MergeAndSave keeps an
        /// empty list, so no Type is merged.
        /// </summary>
        public delegate List<MergeContainer> GetContainer();
        public event GetContainer onGetContainer;
        public delegate void CloseProgram();
        public event CloseProgram onCloseProgram;

        private string setListPath;
        private string newSetListPath;
        private XDocument setListDoc;
        private XDocument newSetListDoc;
        /// <summary>
        /// Current-list elements whose content differs from their new counterpart; filled by Run
        /// and read by MergeAndSave.
        /// </summary>
        private List<XElement> mergedList;
        /// <summary>
        /// Document written by Save: either the new list as is, or the result built in
        /// MergeAndSave.
        /// </summary>
        private XDocument mergedDoc;

        public LogicPerformance (string sl, string nsl)
        {
            setListPath = sl;
            newSetListPath = nsl;
            mergedList = new List<XElement>();
        }

        public void Run()
        {
            setListDoc = new XDocument();
            newSetListDoc = new XDocument();
            List<XElement> res = new List<XElement>();

            try
            {
                setListDoc = XDocument.Load(setListPath);
                newSetListDoc = XDocument.Load(newSetListPath);
            }
            catch
            {
                // Any failure to read or parse either file surfaces as this one exception, without
                // the original one.
                throw new Exception("Ошибка загрузки файлов");
            }

            if (onSendStatus != null)
                onSendStatus("Поиск списка обьединяемых файлов");
            try
            {
                // An empty result means nothing differs, so the new list is written at the current
                // path directly and the close event is raised; because Save and that event run
                // inside this try, their failures are also reported with the message below.
                mergedList = GetMergeList(setListDoc, newSetListDoc, IsOldDocType(setListDoc));
                if (mergedList.Count == 0)
                {
                    mergedDoc = newSetListDoc;
                    Save(setListPath);
                    if (onCloseProgram != null)
                        onCloseProgram();
                }
            }
            catch
            {
                throw new Exception("Ошибка в получении списка обьединения");
            }
            if (onSendStatus != null)
                onSendStatus("Поиск списка обьединяемых файлов успешно завешнен");

            if (onSetBarSettings != null)
                onSetBarSettings(mergedList.Count, false);

            if (onSendStatus != null)
                onSendStatus("Построение списка обьединяемых файлов");
            // Sends each differing element's Type to the form and advances the progress bar once
            // per element, matching the maximum set just above.
            foreach (XElement el in mergedList)
            {
                onSendInfo(el.Attribute("Type").Value);
                if (onStep != null)
                    onStep();
            }
            if (onSendStatus != null)
                onSendStatus("Построение списка обьединяемых файлов успешно выполнено");
        }


        /// <summary>
        /// Inner join on Type: children present in only one list drop out, and a Type repeated in
        /// either list yields every pairing. Pairs are compared by their full serialized XML, so
        /// any change in attributes, children or text counts.
        /// </summary>
        private List<XElement> GetMergeList(XDocument setListDoc, XDocument newSetListDoc, bool old)
        {

            if (!old)
            {
                var enumerable = newSetListDoc.Root.Elements().Join(setListDoc.Root.Elements(), 
                    newItem => newItem.Attribute("Type").Value,
                    oldItem => oldItem.Attribute("Type").Value,
                    (newItem, oldItem) => new { newItem, oldItem });

                var changed = from res in enumerable
                              where !string.Equals(res.newItem.ToString(), res.oldItem.ToString())
                              select res.oldItem;

                return changed.ToList();
            }
            else
            {
                // For an old-style current list, the new Type is cut to its last path segment
                // before matching. The result selector then overwrites the current element's Type
                // with the full new value in setListDoc itself, so the comparison ignores that
                // difference and MergeAndSave can later match on equal Type.
                var enumerable = newSetListDoc.Root.Elements().Join(setListDoc.Root.Elements(),
                    newItem => ToOldStandard(newItem.Attribute("Type").Value), 
                    oldItem => oldItem.Attribute("Type").Value,
                    (newItem, oldItem) => new { newItem, oldItem = ElementToNewStandard(oldItem, newItem.Attribute("Type").Value) });
                
                var changed = from res in enumerable
                              where !string.Equals(res.newItem.ToString(), res.oldItem.ToString()) 
                              select res.oldItem;
                return changed.ToList();
            }
        }

        /// <summary>
        /// Returns the text after the last backslash: a\b\Pump gives Pump. With no backslash,
        /// LastIndexOf gives -1, so the whole string comes back.
        /// </summary>
        private string ToOldStandard(string str) 
        { 
            return str.Substring(str.LastIndexOf("\\") + 1); 
        }

        /// <summary>
        /// Decides by the first child only: a Type containing a backslash means the new style,
        /// while an empty root or a first Type without one counts as old.
        /// </summary>
        private bool IsOldDocType(XDocument doc)
        {
            if (doc.Root.HasElements)
            {
                XElement el = doc.Root.Elements().ElementAt(0);
                if (el.Attribute("Type").Value.Contains("\\"))
                    return false;
            }
                
            return true;
            
        }

        /// <summary>
        /// Changes the element in place and returns the same instance, not a copy.
        /// </summary>
        private XElement ElementToNewStandard(XElement elem, string newStandardAttVal)
        {
            elem.Attribute("Type").Value = newStandardAttVal;
            return elem;
        }

        public void MergeAndSave()
        {
            if (onSendStatus != null)
                onSendStatus("Обьединение файлов");
            // Starts the result from an empty SetList root with an XML declaration, discarding any
            // earlier result.
            mergedDoc = new XDocument(new XDeclaration("1.0", "utf-8", "no"), new XElement("SetList"));
            List<MergeContainer> containers = new List<MergeContainer>();
            if (onGetContainer != null)
                containers = onGetContainer();

            bool added = false;
            try
            {
                foreach (XElement newEl in newSetListDoc.Root.Elements())
                {
                    // A new element is merged when a differing current element has the same Type
                    // and the form's list flags that Type with Change true; only then are its sets
                    // replaced by the current UserDefined ones. If the current element has no
                    // UserDefined sets, the new element is kept as is.
                    added = false;
                    foreach (XElement el in mergedList)
                    {
                        if (containers.Exists(x=>String.Equals(x.Name,el.Attribute("Type").Value) && x.Change == true) 
                            && String.Equals(newEl.Attribute("Type").Value, el.Attribute("Type").Value))
                        {
                            var userDefEl = el.Element("SetList").Elements("Set").Where(x => string.Equals(x.Attribute("Type").Value, "UserDefined")).ToList();
                            if (userDefEl.Count > 0)
                            {
                                // newEl is not a copy, so clearing its SetList changes
                                // newSetListDoc too.
                                newEl.Element("SetList").RemoveNodes();
                                foreach (XElement elem in userDefEl)
                                    newEl.Element("SetList").Add(elem);
                                // newEl still belongs to newSetListDoc, so Add stores a copy of
                                // it; the sets added above are likewise copied from setListDoc.
                                mergedDoc.Root.Add(newEl);
                                added = true;
                            }
                            
                            
                        }
                    }
                    // Unmatched or unflagged elements go over unchanged, keeping the new list's
                    // order.
                    if (added != true)
                        mergedDoc.Root.Add(newEl);
                }
            }
            catch
            {
                throw new Exception("Ошибка в обьединении файлов");
            }
            Save(setListPath);

            if (onSendStatus != null)
                onSendStatus("Обьединение файлов успешно завершено");
        }

        public void Save(string path)
        {
            // The backup name appends to the full path, extension included, an underscore, the
            // local time as year-month-day, a literal T and hour-minute-second, then .xml.
            string newFileName = path + "_" + DateTime.Now.ToString("yyyy-MM-dd\\THH-mm-ss") + ".xml";
            try
            {
                // Moving the current file aside first keeps it as a backup; if the move fails,
                // nothing is written and the new file stays.
                File.Move(path, newFileName);
            }
            catch 
            {

                throw new Exception("Ошибка переименования набора парамтеров. Новое имя: '" + newFileName + "'");
            }
            try
            {
                mergedDoc.Save(path);
            }
            catch
            {

                throw new Exception("Ошибка сохранения набора парамтеров. Путь: '" + path + "'");
            }
            try
            {
                // The new list is removed only after the result has been saved at the original
                // path.
                File.Delete(newSetListPath);
            }
            catch
            {

                throw new Exception("Ошибка удаления набора парамтеров. Путь: '" + newSetListPath + "'");
            }
            
            
        }
    }
}
