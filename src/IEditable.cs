using System.Collections.Generic;

namespace Circuit
{
    /// <summary>
    /// Something whose settings the inspector edits: the circuit or a scope. Changes made with
    /// SetEditValue belong to the edit opened by BeginEdit and end with EndEdit.
    /// </summary>
    public interface IEditable
    {
        IEnumerable<EditInfo> EditValues { get; }

        /// <summary>
        /// The edit value whose ValueIndex is index, or null.
        /// </summary>
        EditInfo GetEditValue(object elm, int index);

        void SetEditValue(EditInfo ei);

        void BeginEdit(string name);

        void EndEdit();
    }
}
