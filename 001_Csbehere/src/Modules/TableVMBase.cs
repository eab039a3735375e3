/*
 * Binds the generic table view model to concrete types. CreateVM builds the edit view model
 * through its parameterless constructor. FindOrCreateView forwards the finder, initializer and
 * creator to DocumentManager, with ItemEditViewClass as the document view type. Derived classes
 * still supply GenericTitle.
 */
using System;
using System.Data.Entity;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Lantavex.Entity;
using Lantavex.Base.Annotations;
using Lantavex.UI.Desktop;
using CSBeHereEFModel;
using Csbehere.Utils;

namespace Csbehere.Modules
{
    public abstract class TableVMBase<ItemClass, ItemEditViewClass, ItemEditViewModelClass> : TableVMBaseAnc_Comparable<ItemClass>
        where ItemClass : class, IKeyEquatable<ItemClass>, new()
        where ItemEditViewClass : UserControlBase, new()
        where ItemEditViewModelClass : IItemVM<ItemClass>, new()
    {
        #region ctors
        protected TableVMBase() : base() { }

        [Obsolete("use parameterless constructor and MainGridStyleNew")]
        protected TableVMBase(DataGrid maingrid) : base(maingrid) { }
        #endregion

        protected override IItemVM<ItemClass> CreateVM()
        {
            return new ItemEditViewModelClass();
        }

        protected override void FindOrCreateView(Func<IItemVM<ItemClass>, bool> finder, Action<IItemVM<ItemClass>> foundinitializer, Func<IItemVM<ItemClass>> notfoundcreator)
        {
            DocumentManager.FindOrCreateDocument_EDC<ItemEditViewClass, IItemVM<ItemClass>>(finder, foundinitializer, notfoundcreator);
        }
    }
}
