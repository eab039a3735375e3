/*
 * Adds key-based behaviour for entities that compare keys. SelectItem finds an item by KeyEquals
 * rather than by reference. RemoveItemsFromDB removes all given items with one batch delete built
 * from their key predicates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Lantavex.Entity;
using Lantavex.Base.Annotations;
using Lantavex.UI.Desktop;
using CSBeHereEFModel;
using Csbehere.Utils;
using Z.EntityFramework.Plus;
using Csbehere.Dialogs.ExceptionViewer;
using System.Linq.Expressions;
using Lantavex.Base;

namespace Csbehere.Modules
{
    public abstract class TableVMBaseAnc_Comparable<ItemClass> : TableVMBaseAnc<ItemClass>
        , ICanSelect<ItemClass> where ItemClass : class, IKeyEquatable<ItemClass>, new()
    {
        #region ctors
        protected TableVMBaseAnc_Comparable() : base() { }

        [Obsolete("use parameterless constructor and MainGridStyleNew")]
        protected TableVMBaseAnc_Comparable(DataGrid maingrid) : base(maingrid) { }
        #endregion

        public void SelectItem(ItemClass value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            base.SelectItem(i => value.KeyEquals(i));
        }

        protected override void RemoveItemsFromDB(CsbehereDbContext ctx, List<ItemClass> items)
        {
            // Items a, b and c give the filter keyA || keyB || keyC; an empty list makes First
            // throw.
            var pred = items.First().GetKeyComparer(); // predukazana podminka https://stackoverflow.com/questions/457316/combining-two-expressions-expressionfunct-bool
            foreach (var item in items.Skip(1))
                pred = pred.OrElse(item.GetKeyComparer());

            // Take(items.Count + 1) caps the delete one row past the expected count, so a filter
            // that matches too many rows still produces a mismatch. With 3 items and 4 matching
            // rows, 4 are deleted and the check throws, so RemoveSelectedItems returns without
            // reaching Commit.
            var rm = ctx.Set<ItemClass>().Where(pred).Take(items.Count + 1).Delete();

            if (rm != items.Count)
            {
                throw new ApplicationException(string.Format(Properties.Labels.SmazaniSelhalo, rm, items.Count));
            }
        }
    }
}
