/*
 * Holds a pattern's layers as a list; SortLayers orders them in place by ascending ID.
 */
using System;
using System.Collections.Generic;

namespace EasyWatermarkLib
{
    public class LayerCollection : System.Collections.Generic.List<Layer>
    {
        public void SortLayers()
        {
            Sort(SortItems);
        }
        private int SortItems(Layer l1, Layer l2)
        {
            return l1.ID.CompareTo(l2.ID);
        }
    }
}
