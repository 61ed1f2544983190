/*
 * Builds a folder-picker tree for the Browser window from a directory listing the server returns.
 * SetTreeViewItems requests "GetListOfDirectories" for a path and makes one TreeViewItem per
 * header entry (an entry ending in "|"), holding the entries that follow that header. It then
 * nests each such tree inside the one before it, and moves items found after "<>" and "<end>"
 * marker entries elsewhere. The result goes under a new root stored in ListOfTrees, while the
 * window's tvBrowser is only cleared. Clone copies a TreeViewItem through XML serialization with
 * one cached serializer, and GetBytes encodes text as ASCII.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using qualavex.agent.net.config;
using qualavex.agent.net.logging;
using Newtonsoft.Json;


namespace qualavex.agent.net.BrowserHelper
{
    public class BrowserClass
    {
        private List<string> _serverPaths;
        /// <summary>
        /// Static, so it is shared by every instance. It is built on the first Clone call.
        /// </summary>
        private static XmlSerializer cloneSerializer;
        private TreeViewItem _listOfTrees;

        public BrowserClass()
        {
        }

        /// <summary>
        /// The getter never returns null: a null backing list, including one assigned through the
        /// setter, is replaced by a new empty list.
        /// </summary>
        public List<string> ServerPaths
        {
            get
            {
                if (_serverPaths == null)
                {
                    _serverPaths = new List<string>();
                }
                return _serverPaths;
            }
            set { _serverPaths = value; }
        }

        /// <summary>
        /// Created empty on first read if unset. SetTreeViewItems replaces it only when a build
        /// reaches its end, so early returns leave the previous tree in place.
        /// </summary>
        public TreeViewItem ListOfTrees
        {
            get
            {
                if (_listOfTrees == null)
                {
                    _listOfTrees = new TreeViewItem();
                }

                return _listOfTrees;
            }
            set { _listOfTrees = value; }
        }

        public void SetTreeViewItems(string path)
        {
            // WindowsHelper.BrowserWindow must hold a Browser, or the cast throws
            // InvalidCastException.
            Browser br = (Browser)WindowsHelper.BrowserWindow;
            // The view is cleared before the request, so it stays empty even when the method
            // returns early.
            br.tvBrowser.Items.Clear();
            br.tvBrowser.UpdateLayout();

            try
            {
                // The reply's text must be a JSON array of strings. A JSON null assigns null, and
                // the getter then yields an empty list, so the count check below ends the build.
                ServerPaths =
                 JsonConvert.DeserializeObject<List<string>>
                 (ConfigClass.client.requestReplyMessage("GetListOfDirectories", path).ToString());
            }
            catch (Exception e)
            {
                EventLoggingClass.LogMsg("Error converting list<string> of directories from object: " + e.Message, "E");
                return;
            }

            if (ServerPaths.Count < 1)
            {
                return;
            }

            List<TreeViewItem> LoTreeView = new List<TreeViewItem>();

            TreeViewItem rootTree = new TreeViewItem();
            rootTree.Header = "Select a folder from the server";
            rootTree.IsExpanded = true;
            // The root's tooltip is always C:\, whatever path was requested.
            rootTree.ToolTip = @"C:\";
                
            // Backslash splits paths, a trailing "|" marks a header entry, and entries named "<>"
            // or "<end>" act as markers in the stacking phase.
            char directoryDelimiter = '\\';
            string indicatorDelimiter = "|";
            string folderStart = "<>";
            string folderEnd = "<end>";
            bool afterFolderEnd = false;
            bool afterFolderStart = false;
            string[] pathSegments = null;
            string name = "";

            // One tree is built per header entry. If no entry ends in "|", no trees are built and
            // the root keeps only its header text.
            int numberOfTrees = 0;
            for (int j = 0; j < ServerPaths.Count; j++)
            {
                if (ServerPaths[j].Substring(ServerPaths[j].Length - 1, 1) == indicatorDelimiter)
                {
                    numberOfTrees++;
                }
            }

            int treeNumber = 0;
            bool hasTrees = false;

            int headersSeen = 0;

            // Pass i takes header number i+1 (treeNumber) and rescans the whole list to collect
            // its children.
            for (int i = 0; i < numberOfTrees; i++)
            {
                treeNumber++;
                hasTrees = false;
                TreeViewItem tvCurrent = new TreeViewItem();

                for (int j = 0; j < ServerPaths.Count; j++)
                {
                    pathSegments = ServerPaths[j].Split(directoryDelimiter);

                    if (pathSegments[pathSegments.Length-1] == "")
                    {
                        //remove all empty entries
                        pathSegments = pathSegments.Where(val => val != "").ToArray();
                    }

                    // An entry made only of backslashes leaves no segments. Splitting on ':' then
                    // gives one segment, so the name falls to the whole entry, which strips to an
                    // empty string.
                    if (pathSegments.Length == 0)
                    {
                        pathSegments = ServerPaths[j].Split(':');
                    }


                    //get last value to get the folder name
                    if (pathSegments.Length > 1 && pathSegments[pathSegments.Length - 1] != "|")
                    {
                        name = pathSegments[pathSegments.Length - 1];
                    }
                    else if (pathSegments.Length > 1 && pathSegments[pathSegments.Length - 1] == "|")
                    {
                        name = pathSegments[pathSegments.Length - 2];
                    }
                    else
                    {
                        name = ServerPaths[j];    
                    }

                    
                    // Both markers are stripped, so "Docs|" becomes "Docs" and "C:\" becomes "C:".
                    name = name.Replace("|", "");
                    name = name.Replace(directoryDelimiter.ToString(), "");

                    //if tree
                    if (ServerPaths[j].Substring(ServerPaths[j].Length - 1, 1) == indicatorDelimiter)
                    {
                        // Counts headers met so far in this pass. It is reset after each pass.
                        headersSeen++;

                        // The first header matching this pass becomes the node. A later header
                        // raises headersSeen past treeNumber and ends collection.
                        if (treeNumber == headersSeen)
                        {
                            if (hasTrees == false)
                            {
                                tvCurrent.Header = name;
                                tvCurrent.ToolTip = ServerPaths[j].Replace("|", "");
                                tvCurrent.IsExpanded = true;
                                hasTrees = true;
                                continue;
                            }
                        }
                    }

                    // Only entries after this pass's header and before the next header become
                    // children. Entries before the first header are never added, since headersSeen
                    // is still 0 there. Example: "C:\|", "C:\A", "C:\A\|", "C:\A\B" give tree "C:"
                    // holding "A", and tree "A" holding "B".
                    if (treeNumber == headersSeen)
                    {
                        if (hasTrees)
                        {
                            TreeViewItem item = new TreeViewItem();
                            if (name == "Z:")
                            {
                                Console.WriteLine("TEST");
                            }
                            item.Header = name;
                            item.ToolTip = ServerPaths[j].Replace("|", "");
                            tvCurrent.Items.Add(item);
                        }
                    }

                }


                // Every pass finds its header, so each tree here has a header.
                LoTreeView.Add(tvCurrent);
                headersSeen = 0;
            }
            



            //add the value in a stacking order - add l1 tree into l2 tree
            afterFolderEnd = false;
            // Stacking phase: walks the trees from last to first, scanning each for markers and
            // folding it into the tree before it.
            afterFolderStart = false;
            bool scanning = true;
            bool removedItem = false;

            // Collects items that follow "<>" in the later trees, and items that follow "<end>" in
            // the first tree. They are later hung under the last item of the remaining tree.
            List<TreeViewItem> loopBackTrees = new List<TreeViewItem>();

            // Collects items that follow "<end>" in trees other than the first. They end up as
            // siblings of the first tree under the root.
            List<TreeViewItem> masterTrees = new List<TreeViewItem>();

            int itemsKept = 0;
            int itemIndex = 0;

            for (int i = LoTreeView.Count-1; i >= 0; i--)
            {
                if (i != 0)
                {
                    // The list shrinks by one each pass, so i always equals the last index here
                    // and every tree after the first is scanned.
                    if (LoTreeView.Count-1 == i)
                    {
                        itemsKept = 0;
                        scanning = true;
                        itemIndex = 0;
                        // itemIndex advances only when nothing was removed, because RemoveAt
                        // shifts the next item into the same index. The scan stops once the kept
                        // count reaches the remaining count, or one item is left.
                        while (scanning)
                        {
                            removedItem = false;

                            // "<>" turns on loop-back mode and "<end>" switches to master mode.
                            // The mode holds for the rest of this tree's scan, and the marker
                            // itself is removed.
                            if (((TreeViewItem)LoTreeView[i].Items[itemIndex]).Header.ToString() == folderStart)
                            {
                                afterFolderStart = true;
                                afterFolderEnd = false;
                            }
                            if (((TreeViewItem)LoTreeView[i].Items[itemIndex]).Header.ToString() == folderEnd)
                            {
                                afterFolderStart = false;
                                afterFolderEnd = true;
                            }

                            if (afterFolderStart)
                            {
                                if (LoTreeView[i].HasItems)
                                {
                                    if (((TreeViewItem)LoTreeView[i].Items[itemIndex]).Header.ToString() != folderStart)
                                    {
                                        TreeViewItem lastTree = LoTreeView[i];
                                        loopBackTrees.Add(lastTree.Items.GetItemAt(itemIndex) as TreeViewItem);
                                        lastTree.Items.RemoveAt(itemIndex);
                                        removedItem = true;
                                    }
                                    else
                                    {
                                        LoTreeView[i].Items.RemoveAt(itemIndex);
                                        removedItem = true;
                                    }    
                                }  
                            }

                            if (afterFolderEnd)
                            {
                                if (LoTreeView[i].HasItems)
                                {
                                    if (((TreeViewItem)LoTreeView[i].Items[itemIndex]).Header.ToString() != folderEnd)
                                    {
                                        TreeViewItem lastTree = LoTreeView[i];
                                        masterTrees.Add(lastTree.Items.GetItemAt(itemIndex) as TreeViewItem);
                                        lastTree.Items.RemoveAt(itemIndex);
                                        removedItem = true;
                                    }
                                    else
                                    {
                                        LoTreeView[i].Items.RemoveAt(itemIndex);
                                        removedItem = true;
                                    }    
                                }
                            }

                            if (removedItem == false)
                            {
                                itemsKept++;
                                itemIndex++;
                            }

                            if (itemsKept >= LoTreeView[i].Items.Count)
                            {
                                scanning = false;
                            }

                            // Stopping at one item means the last remaining item is never moved.
                            // For example, items "<>", "X" lose "<>", and "X" stays in the tree.
                            if (LoTreeView[i].Items.Count == 1)
                            {
                                //no need to keep looping if there is only number of item within cirtain limit
                                scanning = false;
                            }
                        }

                        // Resets the modes so the next tree's scan starts with neither set.
                        afterFolderEnd = false;
                        afterFolderStart = false;

                    }

                    // Tree i becomes the last child of tree i-1. With trees T0, T1 and T2, T2 goes
                    // into T1, then T1 (holding T2) into T0, leaving only T0 in the list.
                    LoTreeView[i - 1].Items.Add(LoTreeView[i]);
                    LoTreeView.RemoveAt(i);

                }
                else
                {
                    //remove the folder start and end, once is finished. Then it will need to add to the 
                    //layout as the rest will be declared as normal.

                    afterFolderEnd = false;
                    scanning = true;
                    removedItem = false;


                    // Only the first tree is left by now, so this loop runs once.
                    for (int j = 0; j < LoTreeView.Count; j++)
                    {
                        if (LoTreeView[j].HasItems)
                        {
                            
                            int rootItemIndex = 0;
                            itemsKept = 0;
                            while (scanning)
                            {
                                removedItem = false;

                                // In the first tree, "<>" entries are just dropped, and items
                                // after "<end>" go to loopBackTrees rather than masterTrees. The
                                // "<end>" check comes last, so the marker itself is removed, not
                                // moved.
                                TreeViewItem itemInTree = LoTreeView[j].Items.GetItemAt(rootItemIndex) as TreeViewItem;

                                if (itemInTree.Header.ToString() == folderStart)
                                {
                                    LoTreeView[j].Items.RemoveAt(rootItemIndex);
                                    removedItem = true;
                                }

                                if (afterFolderEnd)
                                {
                                    loopBackTrees.Add(itemInTree);
                                    LoTreeView[j].Items.RemoveAt(rootItemIndex);
                                    removedItem = true;
                                }

                                if (itemInTree.Header.ToString() == folderEnd)
                                {
                                    LoTreeView[j].Items.RemoveAt(rootItemIndex);
                                    afterFolderEnd = true;


                                    removedItem = true;
                                }

                                if (removedItem == false)
                                {
                                    itemsKept++;
                                    rootItemIndex++;
                                }

                                if (itemsKept >= LoTreeView[j].Items.Count)
                                {
                                    scanning = false;
                                }

                                if (LoTreeView[j].Items.Count == 1)
                                {
                                    //no need to keep looping if there is only number of item within cirtain limit
                                    scanning = false;
                                }
                            }

                        }
                    }
                }
            }



            // Each loop-back item becomes a child of the last item of the remaining tree, which is
            // the nested second tree unless the first tree's scan moved it.
            if (loopBackTrees.Count > 0)
            {
                foreach (var item in loopBackTrees)
                {
                    int count = LoTreeView[LoTreeView.Count - 1].Items.Count;
                    TreeViewItem onLastTree = LoTreeView[LoTreeView.Count - 1].Items.GetItemAt(count - 1) as TreeViewItem;
                    onLastTree.Items.Add(item);
                }
            }


            // At most one tree remains, and it becomes the root's first child.
            foreach (var item in LoTreeView)
            {
                rootTree.Items.Add(item);
            }

            if (masterTrees.Count > 0)
            {
                foreach (var tree in masterTrees)
                {
                    rootTree.Items.Add(tree);
                }
            }

            // Replaces the previous tree with this build's root.
            ListOfTrees = rootTree;

            br.tvBrowser.UpdateLayout();
        }




        /// <summary>
        /// The overrides are rebuilt on every call but take effect only when the serializer is
        /// first created. Later calls reuse it unchanged.
        /// </summary>
        public object Clone(TreeViewItem item)
        {
            //ensure no cuff classes gets clone

            XmlAttributeOverrides xOverrides = new XmlAttributeOverrides();
            XmlAttributes xAttributes = new XmlAttributes();
            xAttributes.XmlIgnore = true;
            xOverrides.Add(typeof(TreeViewItem), "InputBindings", xAttributes);
            xAttributes = new XmlAttributes();
            xAttributes.XmlIgnore = true;
            xOverrides.Add(typeof(TreeViewItem), "System.Windows.Input.InputBinding.Command", xAttributes);

            MemoryStream stream = new MemoryStream();

            // A serializer built with overrides generates an assembly each time, so one is kept.
            if (cloneSerializer == null)
                cloneSerializer = new XmlSerializer(typeof(TreeViewItem), xOverrides);
            XmlSerializer serializer = cloneSerializer;
            serializer.Serialize(stream, item);
            stream.Position = 0;

            // Deserializing gives a separate TreeViewItem built from the XML, returned as object
            // for the caller to cast.
            object copy = serializer.Deserialize(stream);
            stream.Close();

            return copy;
        }

        /// <summary>
        /// One byte per character. Characters outside ASCII become '?' under the default encoder
        /// fallback.
        /// </summary>
        public byte[] GetBytes(string text)
        {
            return System.Text.Encoding.ASCII.GetBytes(text.ToCharArray());
        }
    }
}
