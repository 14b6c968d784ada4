/*
 * Holds the id, name and view type of one view as listed by GetViews.
 */
using System;

namespace MaterialTagList
{
    internal sealed class ViewInfo
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
    }
}
