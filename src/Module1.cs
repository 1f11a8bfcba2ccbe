/*
 * Builds and queries a sparse spatial tree in raw native memory, and provides the byte streams,
 * box arrays and XML readers around it. A CrashTree is set up by ConstructCrashTree and then
 * InitCrashTreeBounds. Triangles are then inserted: MarkTriangle halves a triangle at its edge
 * midpoints until each piece fits a leaf cell. It then walks each corner down through
 * SetLeafCellState, splitting nodes into eight children along the way. Every block is taken from
 * the C runtime's malloc and returned with its free, so DestructCrashTree or DeleteCrashTree must
 * run before the tree's memory is dropped. TriangleInsertCount is the only static state the insert
 * paths change.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.FlightSimulator.CrashTreeLib;

internal unsafe partial class Module1
{
    /// <summary>
    /// Largest box count accepted by AllocateBoxMemory and reported as the vector's max size;
    /// 178956970 * 24 = 4294967280, so the byte count for this many boxes still fits in a uint.
    /// </summary>
    private const uint MaxBoxCount = 178956970u;
    /// <summary>
    /// Dense indices at or above this value, that is this value and uint.MaxValue, are rejected
    /// before the row count is even checked.
    /// </summary>
    private const uint InvalidIndexLow = 4294967294u;

    /// <summary>
    /// Byte offsets into a CrashTree. Its first six floats are the bounding box, the minimum corner
    /// followed by the extent on each axis, and an int sits at byte 24; these offsets must match
    /// the native layout exactly.
    /// </summary>
    private const int TreeInitializedOffset = 28;
    private const int SparseLevelCountOffset = 32;
    private const int SparseLevelsOffset = 36;
    private const int SparseLevelCount = 9;
    private const int SparseRootOffset = 64;
    private const int DenseRowsOffset = 360;
    private const int DenseRowCountOffset = 364;
    private const int BoxVectorOffset = 368;

    /// <summary>
    /// Field view of a SimpleByteStream with separate read and write cursors over one buffer of
    /// Size bytes; OwnsBuffer decides whether FreeByteStream releases that buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByteStreamFields
    {
        public byte* Buffer;
        public byte* ReadPos;
        public byte* WritePos;
        public uint Size;
        public byte OwnsBuffer;
    }

    /// <summary>
    /// Field view of a box vector as three pointers: First is the start, Last is one past the last
    /// used box and End is one past the allocated capacity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BoxVectorFields
    {
        public Box* First;
        public Box* Last;
        public Box* End;
    }

    /// <summary>
    /// These C runtime entry points must be paired: memory from this malloc has to be released by
    /// this same free.
    /// </summary>
    [DllImport("msvcr100.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void* malloc(uint size);

    [DllImport("msvcr100.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void free(void* memory);

    [DllImport("msvcr100.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void* memmove(void* destination, void* source, uint count);

    /// <summary>
    /// Counts the triangle insert calls.
    /// </summary>
    internal static int TriangleInsertCount;

    /// <summary>
    /// Reinterprets the opaque stream as its field layout without copying; every stream helper
    /// below reaches the fields through this cast.
    /// </summary>
    private static ByteStreamFields* Fields(SimpleByteStream* stream)
    {
        return (ByteStreamFields*)stream;
    }

    private static BoxVectorFields* Fields(std.BoxVector* vector)
    {
        return (BoxVectorFields*)vector;
    }

    /// <summary>
    /// A nonzero byte at offset 28 means InitCrashTreeBounds has succeeded; the status and insert
    /// methods check it before touching the root or the rows.
    /// </summary>
    private static bool IsTreeInitialized(CrashTree* tree)
    {
        return ((byte*)tree)[TreeInitializedOffset] != 0;
    }

    private static CrashTree.DenseTreeRow** DenseRows(CrashTree* tree)
    {
        return (CrashTree.DenseTreeRow**)((byte*)tree + DenseRowsOffset);
    }

    private static uint* DenseRowCount(CrashTree* tree)
    {
        return (uint*)((byte*)tree + DenseRowCountOffset);
    }

    /// <summary>
    /// Clears every field without freeing anything, so a buffer the stream owned is lost unless
    /// FreeByteStream ran first.
    /// </summary>
    internal static SimpleByteStream* ResetByteStream(SimpleByteStream* stream)
    {
        ByteStreamFields* s = Fields(stream);
        s->Buffer = null;
        s->ReadPos = null;
        s->WritePos = null;
        s->Size = 0;
        s->OwnsBuffer = 0;
        return stream;
    }

    /// <summary>
    /// On success the stream owns a fresh buffer with both cursors at its start.
    /// </summary>
    internal static bool AllocateByteStream(SimpleByteStream* stream, uint cb)
    {
        byte* buffer = (byte*)malloc(cb);
        if (buffer != null && cb > 0u)
        {
            ByteStreamFields* s = Fields(stream);
            s->Buffer = buffer;
            s->ReadPos = buffer;
            s->WritePos = buffer;
            s->Size = cb;
            s->OwnsBuffer = 1;
            return true;
        }
        // Reached when malloc failed or cb is 0; a block malloc may return for 0 bytes is released
        // here, and free on null does nothing.
        free(buffer);
        return false;
    }

    /// <summary>
    /// Wraps caller memory without taking ownership: OwnsBuffer stays 0, so FreeByteStream leaves
    /// pv alone and the caller must keep it alive while the stream is used.
    /// </summary>
    internal static bool AttachByteStream(SimpleByteStream* stream, void* pv, uint cb)
    {
        if (pv != null && cb > 0u)
        {
            ByteStreamFields* s = Fields(stream);
            s->Buffer = (byte*)pv;
            s->ReadPos = (byte*)pv;
            s->WritePos = (byte*)pv;
            s->Size = cb;
            s->OwnsBuffer = 0;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Copies cbBuffer bytes at the read cursor and advances only that cursor; the write cursor is
    /// independent.
    /// </summary>
    internal static bool ReadBytesFromStream(SimpleByteStream* stream, byte* pBuffer, uint cbBuffer)
    {
        if (pBuffer == null)
        {
            return false;
        }
        ByteStreamFields* s = Fields(stream);
        if (s->Buffer == null || s->ReadPos == null)
        {
            return false;
        }
        // Rejects reads that would pass the buffer's end, leaving the cursor in place. With Size
        // 24 and ReadPos at byte 20, a 4-byte read ends exactly at 24 and succeeds, while an
        // 8-byte read fails.
        if (s->ReadPos + cbBuffer > s->Buffer + s->Size)
        {
            return false;
        }
        memmove(pBuffer, s->ReadPos, cbBuffer);
        s->ReadPos += cbBuffer;
        return true;
    }

    /// <summary>
    /// Mirror of ReadBytesFromStream for the write cursor, with the same end-of-buffer bound; a
    /// failed write copies nothing.
    /// </summary>
    internal static bool WriteBytesToStream(SimpleByteStream* stream, byte* pBytes, uint cbBytes)
    {
        ByteStreamFields* s = Fields(stream);
        if (s->Buffer == null || s->WritePos == null)
        {
            return false;
        }
        if (s->WritePos + cbBytes > s->Buffer + s->Size)
        {
            return false;
        }
        memmove(s->WritePos, pBytes, cbBytes);
        s->WritePos += cbBytes;
        return true;
    }

    /// <summary>
    /// Frees the buffer only when the stream allocated it; the stream struct itself is released
    /// separately by DeleteByteStream or the stream pointer helpers.
    /// </summary>
    internal static void FreeByteStream(SimpleByteStream* stream)
    {
        ByteStreamFields* s = Fields(stream);
        if (s->OwnsBuffer != 0)
        {
            free(s->Buffer);
        }
    }

    /// <summary>
    /// State 0 asks about the read cursor and 1 about the write cursor; any other state, or a
    /// stream with no buffer, yields false.
    /// </summary>
    internal static bool HasStreamData(SimpleByteStream* stream, int state)
    {
        ByteStreamFields* s = Fields(stream);
        if (s->Buffer == null)
        {
            return false;
        }
        switch (state)
        {
            case 0:
                return s->ReadPos != null;
            case 1:
                return s->WritePos != null;
        }
        return false;
    }

    internal static float fabsf(float x)
    {
        return Math.Abs(x);
    }

    internal static float fabs(float x)
    {
        return Math.Abs(x);
    }

    /// <summary>
    /// Integer exponent power through PowerOfInt; pow(2f, 3) is 8 and pow(2f, -8) is 1/256.
    /// </summary>
    internal static float pow(float x, int y)
    {
        return PowerOfInt(x, y);
    }

    /// <summary>
    /// Copies the first pointer-sized field of the container into the iterator; a null parent
    /// leaves the iterator untouched.
    /// </summary>
    internal static void InitIteratorFromContainer(std._Iterator_base12* iterator, std._Container_base12* parent)
    {
        if (parent != null)
        {
            *(void**)iterator = *(void**)parent;
        }
    }

    internal static std.au* AssignAu(std.au* target, std.au* source)
    {
        return target;
    }

    /// <summary>
    /// A sparse node is an int state at byte 0 and a pointer at byte 4; a new node gets state 3 and
    /// no children.
    /// </summary>
    internal static CrashTree.SparseTreeNode* InitSparseTreeNode(CrashTree.SparseTreeNode* node)
    {
        *(int*)node = 3;
        *(void**)((byte*)node + 4) = null;
        return node;
    }

    internal static int GetSparseTreeNodeState(CrashTree.SparseTreeNode* node)
    {
        return *(int*)node;
    }

    internal static void SetSparseTreeNodeState(CrashTree.SparseTreeNode* node, int state)
    {
        *(int*)node = state;
    }

    /// <summary>
    /// The pointer at byte 4 is the child array that SetLeafCellState allocates, so this frees a
    /// node's eight children as one block and clears the link.
    /// </summary>
    internal static void ReleaseSparseTreeNodeBuffer(CrashTree.SparseTreeNode* node)
    {
        void** buffer = (void**)((byte*)node + 4);
        if (*buffer != null)
        {
            free(*buffer);
            *buffer = null;
        }
    }

    /// <summary>
    /// Gives the address of the child-array pointer, so callers can both read it and install a new
    /// array.
    /// </summary>
    private static CrashTree.SparseTreeNode** SparseTreeNodeChildren(CrashTree.SparseTreeNode* node)
    {
        return (CrashTree.SparseTreeNode**)((byte*)node + 4);
    }

    /// <summary>
    /// Zeroes the int at byte 0 and the ints at bytes 28 and 32 of one sparse level.
    /// </summary>
    internal static CrashTree.SparseTreeLevel* InitSparseTreeLevel(CrashTree.SparseTreeLevel* level)
    {
        *(int*)level = 0;
        *(int*)((byte*)level + 28) = 0;
        *(int*)((byte*)level + 32) = 0;
        return level;
    }

    /// <summary>
    /// Componentwise average. For (0,0,0) and (4,2,6) the midpoint is (2,1,3).
    /// </summary>
    internal static void MakeMid(XYZ* mid, XYZ* pt0, XYZ* pt1)
    {
        float* m = (float*)mid;
        float* a = (float*)pt0;
        float* b = (float*)pt1;
        m[0] = (a[0] + b[0]) * 0.5f;
        m[1] = (a[1] + b[1]) * 0.5f;
        m[2] = (a[2] + b[2]) * 0.5f;
    }

    /// <summary>
    /// Packs three cell coordinates, each 0 or 1, into 0..7 with x as the high bit. For example
    /// (1,0,1) gives (1*2+0)*2+1 = 5.
    /// </summary>
    internal static int FlattenCellIndex(int iX, int iY, int iZ, int* idx)
    {
        int flat = (iX * 2 + iY) * 2 + iZ;
        // Any index of 8 or more returns 7 and leaves idx unwritten; only the upper bound is
        // checked.
        if (flat >= (int)pow(2f, 3))
        {
            return 7;
        }
        *idx = flat;
        return 0;
    }

    /// <summary>
    /// Inverse of FlattenCellIndex: 5 gives x = 5/4 = 1, rest 1, y = 0, z = 1.
    /// </summary>
    internal static int UnflattenCellIndex(int idxFlat, int* idxX, int* idxY, int* idxZ)
    {
        *idxX = idxFlat / 4;
        int rest = idxFlat % 4;
        *idxY = rest / 2;
        *idxZ = rest % 2;
        return 0;
    }

    /// <summary>
    /// Maps a coordinate measured in half-cell units, nominally 0..2, to child cell 0 or 1.
    /// Truncation alone would send a point on the far edge to cell 2, so values near the boundaries
    /// are snapped.
    /// </summary>
    internal static int GetUndriftedSpatialCoordinate(float coord)
    {
        int cell = (int)coord;
        switch (cell)
        {
            // Truncation toward zero yields -1 for values in (-2,-1], so points slightly below the
            // box minimum land in cell 0.
            case -1:
                cell = 0;
                break;
            // A value of 0.99995 truncates to 0, but 0.99995 + 0.0001 truncates to 1, so it moves
            // to cell 1.
            case 0:
                if ((int)(coord + 0.0001) > cell)
                {
                    cell = 1;
                }
                break;
            // Values up to 1.0001 go back to cell 0; 1.00005 minus 0.0001 truncates to 0.
            case 1:
                if ((int)(coord - 0.0001) < cell)
                {
                    cell = 0;
                }
                break;
            // A point exactly on the far face, where the coordinate is 2.0, stays in the upper
            // cell. Values of 3 and above pass through unchanged and are rejected later by
            // FlattenCellIndex.
            case 2:
                cell = 1;
                break;
        }
        return cell;
    }

    private static float Min3(float v0, float v1, float v2)
    {
        float lower = v1 < v2 ? v1 : v2;
        return v0 < lower ? v0 : lower;
    }

    private static float Max3(float v0, float v1, float v2)
    {
        float upper = v1 > v2 ? v1 : v2;
        return v0 > upper ? v0 : upper;
    }

    /// <summary>
    /// Writes the triangle's box in the tree's layout, minimum first and then extent. Points
    /// (0,0,0), (4,1,0) and (2,3,5) give minimum (0,0,0) and extent (4,3,5).
    /// </summary>
    internal static int ComputeTriangleBounds(XYZ* pt0, XYZ* pt1, XYZ* pt2, Box* box)
    {
        float* p0 = (float*)pt0;
        float* p1 = (float*)pt1;
        float* p2 = (float*)pt2;
        float* b = (float*)box;
        for (int axis = 0; axis < 3; axis++)
        {
            b[axis] = Min3(p0[axis], p1[axis], p2[axis]);
        }
        for (int axis = 0; axis < 3; axis++)
        {
            // The extent is max minus min; the minimums written by the first loop are reused here,
            // so the two loops must run in this order.
            b[axis + 3] = Max3(p0[axis], p1[axis], p2[axis]) - b[axis];
        }
        return 0;
    }

    /// <summary>
    /// True when a is below b or within 0.0001 of it, so FuzzyLTE(1.00005f, 1f) is true. Every
    /// containment and leaf-size test goes through this tolerance.
    /// </summary>
    internal static bool FuzzyLTE(float a, float b)
    {
        if (a < b)
        {
            return true;
        }
        if (Math.Abs(a - b) < 0.0001)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resets the bookkeeping without freeing anything: no levels, the int at byte 24 set to 1, not
    /// initialized, and no dense rows.
    /// </summary>
    internal static void InitCrashTree(CrashTree* tree)
    {
        *(int*)((byte*)tree + SparseLevelCountOffset) = 0;
        *(int*)((byte*)tree + 24) = 1;
        ((byte*)tree)[TreeInitializedOffset] = 0;
        *DenseRows(tree) = null;
        *DenseRowCount(tree) = 0;
    }

    /// <summary>
    /// Runs the native constructor: the nine sparse levels, the box vector, then InitCrashTree.
    /// The tree has no bounds and is not initialized.
    /// </summary>
    internal static void ConstructCrashTree(CrashTree* tree)
    {
        // Each of the nine level records is initialized in place, starting at byte 36 of the tree.
        for (int level = 0; level < SparseLevelCount; level++)
        {
            InitSparseTreeLevel((CrashTree.SparseTreeLevel*)((byte*)tree + SparseLevelsOffset) + level);
        }
        InitBoxVector((std.BoxVector*)((byte*)tree + BoxVectorOffset));
        InitCrashTree(tree);
    }

    /// <summary>
    /// Stores the box as min and max - min, the int at byte 24 and a new root node, and marks the
    /// tree initialized. Returns 9 when the root cannot be allocated.
    /// </summary>
    internal static int InitCrashTreeBounds(CrashTree* tree, XYZ* min, XYZ* max, int value)
    {
        // The root is allocated before any field is written, so a failed allocation leaves the
        // tree exactly as it was.
        CrashTree.SparseTreeNode* root = (CrashTree.SparseTreeNode*)malloc((uint)sizeof(CrashTree.SparseTreeNode));
        if (root == null)
        {
            return 9;
        }
        float* box = (float*)tree;
        // Min (0,0,0) and max (512,256,128) are stored as min (0,0,0) and extent (512,256,128).
        for (int axis = 0; axis < 3; axis++)
        {
            box[axis] = ((float*)min)[axis];
            box[axis + 3] = ((float*)max)[axis] - box[axis];
        }
        *(int*)((byte*)tree + 24) = value;
        *(CrashTree.SparseTreeNode**)((byte*)tree + SparseRootOffset) = InitSparseTreeNode(root);
        *(int*)((byte*)tree + SparseLevelCountOffset) = SparseLevelCount;
        ((byte*)tree)[TreeInitializedOffset] = 1;
        return 0;
    }

    /// <summary>
    /// A leaf cell is the tree's extent times pow(2, 1 - level count) on each axis.
    /// </summary>
    private static bool FitsLeafCell(CrashTree* tree, Box* box)
    {
        // With nine levels the scale is 2^(1-9) = 1/256. A 512-unit tree then has 2-unit leaf
        // cells, reached after eight halvings below the root.
        float scale = pow(2f, 1 - *(int*)((byte*)tree + SparseLevelCountOffset));
        for (int axis = 0; axis < 3; axis++)
        {
            if (!FuzzyLTE(((float*)box)[axis + 3], ((float*)tree)[axis + 3] * scale))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Tests that both the inner minimum and the inner maximum (min plus extent) lie within the
    /// outer box on every axis, allowing the FuzzyLTE tolerance.
    /// </summary>
    private static bool IsBoxInside(Box* inner, Box* outer)
    {
        float* i = (float*)inner;
        float* o = (float*)outer;
        for (int axis = 0; axis < 3; axis++)
        {
            // Any axis failing on either face makes the box outside.
            if (!FuzzyLTE(o[axis], i[axis]) || !FuzzyLTE(i[axis] + i[axis + 3], o[axis] + o[axis + 3]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Pushes one point down to its leaf with the given state; NotifyPointInserted runs only after
    /// that succeeds.
    /// </summary>
    private static int MarkPoint(CrashTree* tree, XYZ* pt, int flag)
    {
        int hr = LocatePointInTree(tree, pt, flag);
        if (hr == 0)
        {
            NotifyPointInserted(tree, pt);
        }
        return hr;
    }

    /// <summary>
    /// Returns 2 for a tree that is not initialized and 7 for a triangle outside its box. A
    /// triangle that fits a leaf cell marks the cells of its corners with flag; a larger one is
    /// split at its edge midpoints into four.
    /// </summary>
    internal static int MarkTriangle(CrashTree* tree, XYZ* pt0, XYZ* pt1, XYZ* pt2, int flag)
    {
        if (!IsTreeInitialized(tree))
        {
            return 2;
        }
        Box bounds;
        ComputeTriangleBounds(pt0, pt1, pt2, &bounds);
        // The tree pointer is read as a Box, because its first 24 bytes hold the bounding box in
        // the same layout.
        if (!IsBoxInside(&bounds, (Box*)tree))
        {
            return 7;
        }
        int hr;
        // Recursion stops here: each split halves the triangle's extent, so the pieces eventually
        // fit a leaf cell and only their corners are marked. A corner that several pieces share is
        // marked once per piece.
        if (FitsLeafCell(tree, &bounds))
        {
            hr = MarkPoint(tree, pt0, flag);
            if (hr == 0)
            {
                hr = MarkPoint(tree, pt1, flag);
            }
            if (hr == 0)
            {
                hr = MarkPoint(tree, pt2, flag);
            }
            return hr;
        }
        // Midpoint subdivision yields three corner triangles plus the middle one, which together
        // cover the original.
        XYZ mid01, mid12, mid20;
        MakeMid(&mid01, pt0, pt1);
        MakeMid(&mid12, pt1, pt2);
        MakeMid(&mid20, pt2, pt0);
        // The first nonzero result stops the remaining subtriangles, and cells already marked stay
        // marked.
        hr = MarkTriangle(tree, pt0, &mid01, &mid20, flag);
        if (hr == 0)
        {
            hr = MarkTriangle(tree, &mid01, pt1, &mid12, flag);
        }
        if (hr == 0)
        {
            hr = MarkTriangle(tree, &mid20, &mid12, pt2, flag);
        }
        if (hr == 0)
        {
            hr = MarkTriangle(tree, &mid01, &mid12, &mid20, flag);
        }
        return hr;
    }

    /// <summary>
    /// Sets the state of the leaf cell that holds pt, splitting the nodes above it on the way.
    /// A split node has state 2 and its eight children in FlattenCellIndex order.
    /// </summary>
    internal static int SetLeafCellState(CrashTree* tree, CrashTree.SparseTreeNode* node, XYZ* pt, Box* box, int state)
    {
        if (FitsLeafCell(tree, box))
        {
            SetSparseTreeNodeState(node, state);
            return 0;
        }
        // The child-array link is read before the split, so the same pointer serves both a node
        // that is already split and a freshly split one.
        CrashTree.SparseTreeNode** children = SparseTreeNodeChildren(node);
        // Only an unsplit node gets children, so later points reuse the same eight children. If
        // malloc fails, 9 is returned and this node is left unsplit, while nodes split higher up
        // on this path stay split.
        if (GetSparseTreeNodeState(node) != 2)
        {
            CrashTree.SparseTreeNode* split = (CrashTree.SparseTreeNode*)malloc(8u * (uint)sizeof(CrashTree.SparseTreeNode));
            if (split == null)
            {
                return 9;
            }
            for (int i = 0; i < 8; i++)
            {
                InitSparseTreeNode(split + i);
            }
            *children = split;
            SetSparseTreeNodeState(node, 2);
        }
        float* b = (float*)box;
        float* p = (float*)pt;
        Box childBox;
        float* c = (float*)&childBox;
        int* cell = stackalloc int[3];
        // Picks the child octant on each axis and builds its box. With min 0, extent 8 and a point
        // at 5, the half is 4 and 5/4 = 1.25 snaps to cell 1, giving a child with min 4 and extent
        // 4.
        for (int axis = 0; axis < 3; axis++)
        {
            float half = b[axis + 3] * 0.5f;
            cell[axis] = GetUndriftedSpatialCoordinate((p[axis] - b[axis]) / half);
            c[axis] = b[axis] + cell[axis] * half;
            c[axis + 3] = half;
        }
        int idx;
        int hr = FlattenCellIndex(cell[0], cell[1], cell[2], &idx);
        if (hr != 0)
        {
            return hr;
        }
        // Recurses with the half-sized child box until FitsLeafCell holds. The depth is bounded by
        // the level count through the scale in FitsLeafCell.
        return SetLeafCellState(tree, *children + idx, pt, &childBox, state);
    }

    /// <summary>
    /// Frees bottom-up: every descendant's child array is released before this node's own array,
    /// and the node itself belongs to its parent's array or to the caller.
    /// </summary>
    private static void ReleaseSparseTreeNode(CrashTree.SparseTreeNode* node)
    {
        CrashTree.SparseTreeNode* children = *SparseTreeNodeChildren(node);
        if (children != null)
        {
            for (int i = 0; i < 8; i++)
            {
                ReleaseSparseTreeNode(children + i);
            }
        }
        ReleaseSparseTreeNodeBuffer(node);
    }

    /// <summary>
    /// The native destructor: frees the sparse nodes, children first, then the root, the dense
    /// rows and the box vector. The tree's own memory stays.
    /// </summary>
    internal static void DestructCrashTree(CrashTree* tree)
    {
        // The root is a separate single-node block, so it is freed here after its subtree is
        // released.
        CrashTree.SparseTreeNode** root = (CrashTree.SparseTreeNode**)((byte*)tree + SparseRootOffset);
        if (*root != null)
        {
            ReleaseSparseTreeNode(*root);
            free(*root);
            *root = null;
        }
        // Freeing a null rows pointer does nothing, so a tree without dense rows is handled too.
        free(*DenseRows(tree));
        *DenseRows(tree) = null;
        ReleaseBoxVector((std.BoxVector*)((byte*)tree + BoxVectorOffset));
    }

    internal static int InsertTriangleWithFlag(CrashTree* tree, XYZ* pt0, XYZ* pt1, XYZ* pt2)
    {
        // Counts insert calls, whichever flag is passed.
        TriangleInsertCount = TriangleInsertCount + 1;
        return MarkTriangle(tree, pt0, pt1, pt2, 1);
    }

    internal static int InsertTriangleWithoutFlag(CrashTree* tree, XYZ* pt0, XYZ* pt1, XYZ* pt2)
    {
        TriangleInsertCount = TriangleInsertCount + 1;
        return MarkTriangle(tree, pt0, pt1, pt2, 0);
    }

    /// <summary>
    /// Starts at the root with the whole tree box, which the tree pointer holds in its first 24
    /// bytes; this needs a tree that InitCrashTreeBounds has set up.
    /// </summary>
    internal static int LocatePointInTree(CrashTree* tree, XYZ* pt, int nodeState)
    {
        CrashTree.SparseTreeNode* root = *(CrashTree.SparseTreeNode**)((byte*)tree + SparseRootOffset);
        return SetLeafCellState(tree, root, pt, (Box*)tree, nodeState);
    }

    internal static void NotifyPointInserted(CrashTree* tree, XYZ* point)
    {
    }

    /// <summary>
    /// 2 means not initialized, 3 means initialized without dense rows, and 0 means rows are
    /// present.
    /// </summary>
    internal static int GetSparseTreeStatus(CrashTree* tree)
    {
        if (!IsTreeInitialized(tree))
        {
            return 2;
        }
        return *DenseRows(tree) != null ? 0 : 3;
    }

    /// <summary>
    /// Valid indices run from 0 to the stored row count minus 1; the initialized flag is not
    /// checked here.
    /// </summary>
    internal static bool IsValidDenseIndex(CrashTree* tree, uint idx)
    {
        if (idx >= InvalidIndexLow)
        {
            return false;
        }
        return idx < *DenseRowCount(tree);
    }

    /// <summary>
    /// 2 means not initialized, 0 means at least one sparse level, and 13 means none.
    /// </summary>
    internal static int GetDenseTreeStatus(CrashTree* tree)
    {
        if (!IsTreeInitialized(tree))
        {
            return 2;
        }
        return *(int*)((byte*)tree + SparseLevelCountOffset) >= 1 ? 0 : 13;
    }

    /// <summary>
    /// Rows are 32 bytes each. Up to 134217727 rows the size is 4294967264 bytes, which still fits
    /// in a uint; larger counts request uint.MaxValue bytes so the multiplication cannot wrap to a
    /// small value.
    /// </summary>
    internal static int AllocateDenseRows(CrashTree* tree, uint count)
    {
        uint size;
        if (count <= 134217727u)
        {
            size = count * 32u;
        }
        else
        {
            size = uint.MaxValue;
        }
        // The rows pointer is stored before the null check, but the count changes only when
        // allocation succeeds.
        CrashTree.DenseTreeRow* rows = (CrashTree.DenseTreeRow*)malloc(size);
        *DenseRows(tree) = rows;
        if (rows == null)
        {
            return 9;
        }
        *DenseRowCount(tree) = count;
        return 0;
    }

    internal static int GetDenseRowCount(CrashTree* tree, uint* count)
    {
        if (!IsTreeInitialized(tree) || *DenseRows(tree) == null)
        {
            return 3;
        }
        *count = *DenseRowCount(tree);
        return 0;
    }

    /// <summary>
    /// Row idx sits at byte idx * 32 of the rows block, so idx 3 is at byte 96. Only the index is
    /// checked, so the rows must already exist.
    /// </summary>
    internal static int GetDenseRowPointer(CrashTree* tree, uint idx, CrashTree.DenseTreeRow** node)
    {
        if (idx >= InvalidIndexLow || idx >= *DenseRowCount(tree))
        {
            return 7;
        }
        *node = (CrashTree.DenseTreeRow*)((byte*)*DenseRows(tree) + idx * 32u);
        return 0;
    }

    /// <summary>
    /// The box index is bounded by the box vector's used count (Last minus First), not by its
    /// capacity; 3 means the tree has no dense rows yet.
    /// </summary>
    internal static int GetBoxPointer(CrashTree* tree, uint idx, Box** pBox)
    {
        if (!IsTreeInitialized(tree) || *DenseRows(tree) == null)
        {
            return 3;
        }
        BoxVectorFields* boxes = (BoxVectorFields*)((byte*)tree + BoxVectorOffset);
        if (idx >= (uint)(boxes->Last - boxes->First))
        {
            return 7;
        }
        *pBox = boxes->First + idx;
        return 0;
    }

    /// <summary>
    /// All three pointers start null, which gives size and capacity 0.
    /// </summary>
    internal static std.BoxVector* InitBoxVector(std.BoxVector* vector)
    {
        BoxVectorFields* v = Fields(vector);
        v->First = null;
        v->Last = null;
        v->End = null;
        return vector;
    }

    internal static void ReleaseBoxVector(std.BoxVector* vector)
    {
        BoxVectorFields* v = Fields(vector);
        if (v->First != null)
        {
            free(v->First);
        }
        v->First = null;
        v->Last = null;
        v->End = null;
    }

    /// <summary>
    /// Pointer difference counts boxes, not bytes.
    /// </summary>
    internal static uint GetBoxVectorSize(std.BoxVector* vector)
    {
        BoxVectorFields* v = Fields(vector);
        return (uint)(v->Last - v->First);
    }

    internal static Box* GetBoxAt(std.BoxVector* vector, uint position)
    {
        return Fields(vector)->First + position;
    }

    internal static std.StreamPointer* AssignStreamPointer(std.StreamPointer* holder, SimpleByteStream* stream)
    {
        *(SimpleByteStream**)holder = stream;
        return holder;
    }

    internal static void DestroyStreamPointer(std.StreamPointer* holder)
    {
        SimpleByteStream* stream = *(SimpleByteStream**)holder;
        if (stream != null)
        {
            FreeByteStream(stream);
            free(stream);
        }
    }

    internal static SimpleByteStream* GetStreamPointer(std.StreamPointer* holder)
    {
        return *(SimpleByteStream**)holder;
    }

    internal static SimpleByteStream* GetStreamPointerConst(std.StreamPointer* holder)
    {
        return *(SimpleByteStream**)holder;
    }

    internal static SimpleByteStream* ReleaseStreamPointer(std.StreamPointer* holder)
    {
        SimpleByteStream* stream = *(SimpleByteStream**)holder;
        *(SimpleByteStream**)holder = null;
        return stream;
    }

    internal static void ResetStreamPointer(std.StreamPointer* holder, SimpleByteStream* stream)
    {
        SimpleByteStream* current = *(SimpleByteStream**)holder;
        if (stream != current && current != null)
        {
            FreeByteStream(current);
            free(current);
        }
        *(SimpleByteStream**)holder = stream;
    }

    internal static void* DeleteByteStream(SimpleByteStream* stream, uint flags)
    {
        FreeByteStream(stream);
        if ((flags & 1u) != 0u)
        {
            free(stream);
        }
        return stream;
    }

    internal static std.NativeValueA* AssignCk(std.NativeValueA* target, std.NativeValueA* source)
    {
        return target;
    }

    /// <summary>
    /// The capacity runs from First to End, so it is at least the size.
    /// </summary>
    internal static uint GetBoxVectorCapacity(std.BoxVector* vector)
    {
        BoxVectorFields* v = Fields(vector);
        return (uint)(v->End - v->First);
    }

    internal static uint GetBoxVectorMaxSize(std.BoxVector* vector)
    {
        return MaxBoxCount;
    }

    internal static void ClearBoxVectorRange(std.BoxVector* vector, Box* first, Box* last)
    {
    }

    /// <summary>
    /// Valid positions are [First, Last), so Last itself and anything beyond the used boxes are out
    /// of range.
    /// </summary>
    internal static bool IsBoxPointerInRange(std.BoxVector* vector, Box* ptr)
    {
        BoxVectorFields* v = Fields(vector);
        return ptr < v->Last && v->First <= ptr;
    }

    internal static void ResetBoxVector(std.BoxVector* vector)
    {
        BoxVectorFields* v = Fields(vector);
        if (v->First != null)
        {
            free(v->First);
        }
        v->First = null;
        v->Last = null;
        v->End = null;
    }

    internal static void EraseBoxRange(std.BoxVector* vector, Box* first, Box* last)
    {
    }

    internal static std.AllocatorVector* InitAllocatorVector(std.AllocatorVector* vector, std.BoxAllocator* allocator)
    {
        BoxVectorFields* v = (BoxVectorFields*)vector;
        v->First = null;
        v->Last = null;
        v->End = null;
        return vector;
    }

    internal static void DestroyAllocatorVector(std.AllocatorVector* vector)
    {
    }

    internal static std.BoxAllocator* GetAllocator(std.BoxAllocator* allocator)
    {
        return allocator;
    }

    internal static std.BoxAllocator* AssignAllocator(std.BoxAllocator* target, std.BoxAllocator* source)
    {
        return target;
    }

    internal static void DeallocateBoxes(std.BoxAllocator* allocator, Box* ptr, uint count)
    {
        free(ptr);
    }

    internal static Box* AllocateBoxes(std.BoxAllocator* allocator, uint count)
    {
        return AllocateBoxMemory(count, 0);
    }

    /// <summary>
    /// Allocates count boxes of 24 bytes. A count above MaxBoxCount returns null.
    /// </summary>
    internal static Box* AllocateBoxMemory(uint count, int reserved)
    {
        if (count > MaxBoxCount)
        {
            return null;
        }
        return (Box*)malloc(count * 24u);
    }

    internal static std.NativeValueC* AssignCs(std.NativeValueC* target, std.NativeValueC* source)
    {
        return target;
    }

    /// <summary>
    /// Grows the capacity by half. Capacity 10 proposes 15, and a request for 20 raises it to 20.
    /// An empty vector proposes 0, so the requested count wins.
    /// </summary>
    internal static uint CalculateBoxGrowth(std.BoxVector* vector, uint count)
    {
        uint capacity = GetBoxVectorCapacity(vector);
        uint half = capacity >> 1;
        uint grown;
        // If adding half would pass MaxBoxCount, the proposal drops to 0 and the requested count
        // is used instead.
        if (MaxBoxCount - half < capacity)
        {
            grown = 0u;
        }
        else
        {
            grown = half + capacity;
        }
        if (grown < count)
        {
            grown = count;
        }
        return grown;
    }

    internal static uint GetAllocatorMaxSize(std.BoxAllocator* allocator)
    {
        return MaxBoxCount;
    }

    /// <summary>
    /// Square-and-multiply over the exponent's bits. For x = 2 and y = 5 (binary 101), result
    /// becomes 2, the skipped bit squares x up to 16, and the top bit gives 2 * 16 = 32.
    /// </summary>
    internal static float PowerOfInt(float x, int y)
    {
        uint exponent = y >= 0 ? (uint)y : (uint)(-y);
        float result = 1f;
        while (true)
        {
            if ((exponent & 1u) != 0u)
            {
                result = result * x;
            }
            exponent = exponent >> 1;
            if (exponent == 0u)
            {
                break;
            }
            x = x * x;
        }
        if (y < 0)
        {
            // A negative exponent is computed with the positive one and then inverted in double,
            // so pow(2f, -8) is 1/256.
            return (float)(1d / result);
        }
        return result;
    }

    /// <summary>
    /// Reads four raw bytes in the machine's own byte order; a null target fails without moving the
    /// cursor.
    /// </summary>
    internal static bool ReadUint32FromStream(SimpleByteStream* stream, uint* item)
    {
        if (item == null)
        {
            return false;
        }
        return ReadBytesFromStream(stream, (byte*)item, 4u);
    }

    /// <summary>
    /// A box is six floats, 24 bytes, copied raw with no conversion.
    /// </summary>
    internal static bool ReadBoxFromStream(SimpleByteStream* stream, Box* item)
    {
        if (item == null)
        {
            return false;
        }
        return ReadBytesFromStream(stream, (byte*)item, 24u);
    }

    internal static bool WriteUint32ToStream(SimpleByteStream* stream, uint* item)
    {
        return WriteBytesToStream(stream, (byte*)item, 4u);
    }

    internal static bool WriteBoxToStream(SimpleByteStream* stream, Box* item)
    {
        return WriteBytesToStream(stream, (byte*)item, 24u);
    }

    /// <summary>
    /// Copies [first, last) to ptr; the vector is used only to locate an allocator at byte 12, and
    /// that allocator is not used for the copy.
    /// </summary>
    internal static Box* InsertBoxesAt(std.BoxVector* vector, Box* first, Box* last, Box* ptr)
    {
        return CopyBoxRangeTagged(first, last, ptr, (std.BoxAllocator*)((byte*)vector + 12), 0, default(std._Nonscalar_ptr_iterator_tag));
    }

    internal static Box* AddressOfBox(Box* value)
    {
        return value;
    }

    internal static void DestroyBoxRange(Box* first, Box* last, std.BoxAllocator* allocator)
    {
    }

    internal static Box* CopyBoxRange(Box* first, Box* last, Box* dest, std.BoxAllocator* allocator)
    {
        return CopyBoxRangeTagged(first, last, dest, allocator, 0, default(std._Nonscalar_ptr_iterator_tag));
    }

    /// <summary>
    /// Copies the boxes [first, last) to dest and returns the end of the copy.
    /// </summary>
    internal static Box* CopyBoxRangeTagged(Box* first, Box* last, Box* dest, std.BoxAllocator* allocator, int reserved, std._Nonscalar_ptr_iterator_tag tag)
    {
        // The byte count is boxes times 24, so 3 boxes move 72 bytes and the return value is dest
        // + 3. memmove keeps overlapping ranges correct.
        long count = last - first;
        memmove(dest, first, (uint)(count * 24));
        return dest + count;
    }

    internal static Box* ForwardBox(Box* arg)
    {
        return arg;
    }

    internal static Box* UnwrapBox(Box* arg)
    {
        return arg;
    }

    internal static std._Nonscalar_ptr_iterator_tag GetIteratorTag(Box* first, Box* last)
    {
        return default(std._Nonscalar_ptr_iterator_tag);
    }

    internal static void DestroyBoxRangeTagged(Box* first, Box* last, std.BoxAllocator* allocator, std._Nonscalar_ptr_iterator_tag tag)
    {
    }

    internal static Box* NullBoxPointer(Box* box)
    {
        return null;
    }

    internal static void ConstructBoxAt(std.BoxAllocator* allocator, Box* dest)
    {
    }

    internal static void DestroyBoxAt(std.BoxAllocator* allocator, Box* ptr)
    {
    }

    internal static void DestroyBox(Box* ptr)
    {
    }

    internal static Box* PassBox(Box* arg)
    {
        return arg;
    }

    /// <summary>
    /// Returns the whole buffer and its size, whatever the read or write positions are.
    /// </summary>
    internal static bool TryGetStreamReadBuffer(SimpleByteStream* stream, byte** pRead, uint* cbRead)
    {
        ByteStreamFields* s = Fields(stream);
        if (s->Buffer != null && s->Size > 0u)
        {
            *pRead = s->Buffer;
            *cbRead = s->Size;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Advances to the next attribute, moves into its value and parses it with the invariant
    /// culture, so "1.5" reads as 1.5 on any locale. Text that is not a number makes
    /// Convert.ToSingle throw rather than return false.
    /// </summary>
    internal static bool ReadFloatAttribute(XmlTextReader xmlRead, string strExpectedName, float* value)
    {
        if (!xmlRead.MoveToNextAttribute())
        {
            return false;
        }
        // The name check exists only in debug builds; release builds accept an attribute of any
        // name.
        Debug.Assert(0 == strExpectedName.CompareTo(xmlRead.Name));
        if (!xmlRead.ReadAttributeValue())
        {
            return false;
        }
        *value = Convert.ToSingle(xmlRead.Value, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Reads exactly one node and compares its name with the culture-sensitive string.CompareTo;
    /// any mismatch returns false after the node has already been consumed.
    /// </summary>
    internal static bool ReadExpectedElement(XmlTextReader xmlRead, string strExpectedName)
    {
        if (!xmlRead.Read())
        {
            return false;
        }
        return 0 == xmlRead.Name.CompareTo(strExpectedName);
    }

    /// <summary>
    /// ReadElementString throws XmlException when the current element has another name or holds
    /// child elements; that case returns false and leaves value unchanged.
    /// </summary>
    internal static bool ReadElementText(XmlTextReader xmlRead, string strExpectedName, ref string value)
    {
        try
        {
            value = xmlRead.ReadElementString(strExpectedName);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies only the position; the normal and texture coordinates are dropped.
    /// </summary>
    internal static void CopyVertexToXYZ(ref SlimDX.Direct3D9.CustomVertex.PositionNormalTextured vec, XYZ* xyz)
    {
        float* target = (float*)xyz;
        target[0] = vec.X;
        target[1] = vec.Y;
        target[2] = vec.Z;
    }

    /// <summary>
    /// DestructCrashTree runs in every case, so without flag bit 0 the caller still owns the
    /// now-empty tree memory; the returned pointer may already be freed.
    /// </summary>
    internal static void* DeleteCrashTree(CrashTree* tree, uint flags)
    {
        DestructCrashTree(tree);
        // Bit 1 of flags frees the tree memory after DestructCrashTree has run on it.
        if ((flags & 1u) != 0u)
        {
            free(tree);
        }
        return tree;
    }
}
