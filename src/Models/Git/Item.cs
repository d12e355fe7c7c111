/*
 * Describes a Git item by its path and by whether it is a blob or a tree.
 */
using Newtonsoft.Json;
using System;

namespace synchronizer.Models.Git
{
    public class Item
    {
        public String Path { get; set; }
        public GitItemType Type { get; set; }
        public enum GitItemType
        {
            Blob,
            Tree
        }
    }
}
