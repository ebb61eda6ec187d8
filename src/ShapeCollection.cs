using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace C1.Excel
{
    /// <summary>
    /// Represents a collection of <see cref="XLShape"/> objects.
    /// </summary>
    public class ShapeCollection :IEnumerable
    {
        /// <summary>
        /// Collection of shapes belonging to one sheet. Every shape that goes in through Insert
        /// gets this sheet as its owner.
        /// </summary>
        private XLSheet _sheet;
        private List<XLShape> _shapes;

        internal ShapeCollection(XLSheet sheet)
        {
            _shapes = new List<XLShape>();
            _sheet = sheet;
        }
        #region Implementation of IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _shapes.GetEnumerator();
        }

        #endregion
        
        #region Collection Interfaces

        public XLShape this[int index]
        {
            get
            {
                return _shapes[index];
            }
        }

        public int Count
        {
            get
            {
                return _shapes.Count;
            }
        }

        public XLSheet Sheet
        {
            get
            {
                return _sheet;
            }
        }
        
        /// <summary>
        /// Determines whether a specified <see cref="XLShape"/> object is in the collection.
        /// </summary>
        /// <param name="shape">Shape to find in the collection.</param>
        /// <returns>true if the specified <see cref="XLShape"/> is in the collection.</returns>
        public bool Contains(XLShape shape)
        {
            // Matching is by Id, not by reference, so a different shape object with the same Id
            // also counts as contained. A null shape throws here.
            return Contains(shape.Id);
        }

        /// <summary>
        /// Determines whether a <see cref="XLShape"/> object with the specified identifier is in the collection.
        /// </summary>
        /// <param name="id">Idenifier of the shape to find in the collection.</param>
        /// <returns>true if the <see cref="XLShape"/> is in the collection.</returns>
        public bool Contains(int id)
        {
            return IndexOf(id) != -1;
        }

        /// <summary>
        /// Determines the index of a specified <see cref="XLShape"/> object in the collection.
        /// </summary>
        /// <param name="shape">Shape to find in the collection.</param>
        /// <returns>The index of the specified <see cref="XLShape"/> object in the collection, 
        /// if found; -1 otherwise.</returns>
        public int IndexOf(XLShape shape)
        {
            return IndexOf(shape.Id);
        }

        /// <summary>
        /// Determines the index of a <see cref="XLShape"/> object with the specified 
        /// identifier in the collection.
        /// </summary>
        /// <param name="id">Identifier of the shape to find in the collection.</param>
        /// <returns>The index of the specified <see cref="XLShape"/> object in the collection, 
        /// if found; -1 otherwise.</returns>
        public int IndexOf(int id)
        {
            // Linear scan that returns the first position whose Id matches.
            for (int i = 0; i < _shapes.Count; i++)
            {
                if (this[i].Id == id)
                {
                    return i;
                }
            }

            return -1;
        }
		
		/// <summary>
        /// Removes a specific <see cref="XLShape"/> object from the collection.
        /// </summary>
        /// <param name="shape">Shape to removed.</param>
        /// <returns>true if the specified <see cref="XLShape"/> is found in the collection
        /// and removed, or false otherwise.</returns>
        public bool Remove(XLShape shape)
        {
            // A null shape returns false instead of throwing.
            return shape != null && Remove(shape.Id);
        }

        /// <summary>
        /// Removes a specific <see cref="XLShape"/> object from the collection.
        /// </summary>
        /// <param name="id">Identifier of the shape to be removed. If a shape with such id is not
        /// found in the collection, nothing happens.</param>
        /// <returns>true if the specified <see cref="XLShape"/> is found in the collection.</returns>
        public bool Remove(int id)
        {
            int pos = IndexOf(id);
            if (pos < 0)
            {
                return false;
            }

            _shapes.RemoveAt(pos);

            return true;
        }
        
        /// <summary>
        /// Adds a <see cref="XLShape"/> at the end of the collection.
        /// </summary>
        /// <param name="shape"><see cref="XLShape"/> to be added.</param>
        /// <returns>The argument, or null if shape wasn't added to collection.</returns>
        public XLShape Add(XLShape shape)
        {
            // Goes through Insert, so an override of Insert also governs Add.
            return Insert(_shapes.Count, shape);
        }
        
        /// <summary>
        /// Inserts a <see cref="XLShape"/> into arbitrary location in the collection.
        /// </summary>
        /// <param name="index">Position to insert <see cref="XLShape"/> at.</param>
        /// <param name="shape"><see cref="XLShape"/> to be inserted</param>
        /// <returns>The argument, or null if shape wasn't inserted to collection.</returns>
        public virtual XLShape Insert(int index, XLShape shape)
        {
            // Empty shapes are skipped without error, and the caller gets null back.
            if (shape.IsEmpty)
            {
                return null;
            }

            // Throws only when the shape already has a sheet and its Id is present here. A
            // sheet-less shape with a clashing Id is renumbered below instead.
            if (shape.Sheet != null && Contains(shape))
            {
                throw new ArgumentException(ExceptionMessages.CanvasShapeAlreadyInSheet);
            }

            shape.ownerSheet = _sheet;
            // A negative or already used Id becomes the largest Id plus one. For example, ids 1, 4
            // and 2 give 5, and an empty collection gives 1.
            if (shape.shapeId < 0 || Contains(shape.shapeId))
                shape.shapeId = _shapes.Count == 0 ? 1 : _shapes.Max(s => s.Id) + 1;
            // Index must lie in 0..Count, or List.Insert throws.
            _shapes.Insert(index, shape);

            return shape;
        }
        
        /// <summary>
        /// Removes by position and does no Id lookup.
        /// </summary>
        internal void RemoveShapeAt(int pos)
        {
            _shapes.RemoveAt(pos);
        }

        internal ShapeCollection CloneFor(XLSheet sheet)
        {
            ShapeCollection shapes = new ShapeCollection(sheet);
            // Clones go through Add, so an empty clone is dropped and a clashing Id is renumbered.
            foreach (XLShape shape in this)
            {
                shapes.Add(shape.Clone());
            }
            return shapes;
        }

        #endregion
    }
}
