/*
 * Low-level helpers that work directly on raw 32-bit memory layouts, reading and writing fields by
 * fixed byte offsets. They cover text comparison, element appends and teardown for contiguous
 * arrays of 4-byte and 24-byte elements, allocation and recursive erasure of tree nodes, and lazy
 * creation of a per-stream buffer before text is appended to a log4cpp category stream. A group of
 * setters writes text fields and a numeric state code into one status object at fixed offsets. The
 * file ends with a signed time-to-count conversion. Many helpers are thin wrappers that forward to
 * routines defined elsewhere in the same partial class.
 */
using System;

internal partial class Module1 {
    /// <summary>
    /// Compares self against other by reading other's length and text pointer, then calling ddt
    /// over self's whole length starting at position 0. The sign of the result carries the
    /// ordering.
    /// </summary>
    internal static unsafe int CompareString(std.ch* self, std.ch* other) {
        sbyte* text;
        // The length sits at offset 16. When the value at offset 20 is 16 or more, the first word
        // holds a pointer to the text. Otherwise the characters are stored inline from offset 0.
        uint length = (uint)(*(int*)((nint)other + 16));
        if (16u <= (uint)(*(int*)((nint)other + 20))) {
            text = (sbyte*)*(int*)other;
        } else {
            text = (sbyte*)other;
        }
        // For example, if self has length 3 and other has length 5, ddt receives (self, 0, 3,
        // text, 5).
        return ddt(self, 0u, (uint)(*(int*)((nint)self + 16)), text, length);
    }
    /// <summary>
    /// Same comparison against a zero-terminated byte string; the length is found by scanning to
    /// the terminator.
    /// </summary>
    internal static unsafe int CompareString(std.ch* self, sbyte* text) {
        sbyte* end;
        uint length;
        // An empty string skips the scan and passes length 0, so only self's length decides the
        // result.
        if (*text == 0) {
            length = 0u;
        } else {
            end = text;
            do {
                end = (sbyte*)((nint)end + 1);
            } while (*end != 0);
            // For "abc", end stops on the terminator at text+3, so the length is 3 and the
            // terminator is not counted.
            length = (uint)(int)((nint)end - (nint)text);
        }
        return ddt(self, 0u, (uint)(*(int*)((nint)self + 16)), text, length);
    }
    /// <summary>
    /// Appends one 4-byte value at the end pointer (offset 4), then advances end by 4. The begin
    /// pointer is at offset 0, and offset 8 is the field that end is compared with before writing.
    /// </summary>
    internal static unsafe void PushBackPointer(std.kj* self, sbyte** value) {
        uint last = (uint)(*(int*)((nint)self + 4));
        // True only when value points into the occupied range, begin <= value < end. In that case
        // the element may be part of the array being appended to.
        bool inside = !((nuint)(nint)value >= last) && !((uint)(*(int*)self) > (nuint)(nint)value);
        if (inside) {
            // The element index is saved before deh runs. After that call the source is re-derived
            // from whatever base pointer is then current, instead of reusing the old address.
            nint index = (nint)value - *(int*)self >> 2;
            if ((int)last == *(int*)((nint)self + 8)) {
                deh(self, 1u);
            }
            // For example, if value sits 8 bytes past begin, the index is 2, and the source is
            // read again as base + 2*4.
            sbyte** source = (sbyte**)(index * 4 + *(int*)self);
            sbyte** slot = (sbyte**)*(int*)((nint)self + 4);
            bool stored = false;
            // If the store throws, stored stays false and the slot is released. The end pointer is
            // then not advanced, so the size is unchanged.
            try {
                if (slot != null) {
                    *(int*)slot = *(int*)source;
                }
                stored = true;
            } finally {
                if (!stored) {
                    delete((void*)slot, (void*)slot);
                }
            }
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        } else {
            // The value lies outside the array, so it can be read directly through the original
            // pointer after the capacity check.
            if ((int)last == *(int*)((nint)self + 8)) {
                deh(self, 1u);
            }
            sbyte** slot = (sbyte**)*(int*)((nint)self + 4);
            bool stored = false;
            try {
                if (slot != null) {
                    *(int*)slot = *(int*)value;
                }
                stored = true;
            } finally {
                if (!stored) {
                    delete((void*)slot, (void*)slot);
                }
            }
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 4;
        }
    }
    /// <summary>
    /// Destruction is the same as tidying: free the block and zero the three pointers.
    /// </summary>
    internal static unsafe void DestroyPointerVector(std.kj* self) {
        TidyPointerVector(self);
    }
    /// <summary>
    /// Runs ega on the container base, then sets end equal to begin. The size becomes zero while
    /// the allocated block is kept.
    /// </summary>
    internal static unsafe void ClearPointerVector(std.kj* self) {
        ega((std._Container_base0*)self);
        *(int*)((nint)self + 4) = *(int*)self;
    }
    internal static unsafe void DestroyList(std.kq* self) {
        del(self);
    }
    internal static unsafe void FreeBuffer(std.kr* self) {
        delete((void*)*(int*)self);
    }
    /// <summary>
    /// Passes the words at offsets 8, 16 and 20 to ehp, one call per field.
    /// </summary>
    internal static unsafe void ReleaseFields(std.ee* self) {
        ehp(*(int*)((nint)self + 8));
        ehp(*(int*)((nint)self + 16));
        ehp(*(int*)((nint)self + 20));
    }
    /// <summary>
    /// Does nothing when begin is zero, so calling it twice is harmless. Otherwise it frees the
    /// block and zeroes begin, end and the offset-8 field, leaving an empty object.
    /// </summary>
    internal static unsafe void TidyPointerVector(std.kj* self) {
        if (*(int*)self != 0) {
            ega((std._Container_base0*)self);
            delete((void*)*(int*)self);
            *(int*)self = 0;
            *(int*)((nint)self + 4) = 0;
            *(int*)((nint)self + 8) = 0;
        }
    }
    /// <summary>
    /// After ein runs on both container bases, the head pointer (offset 0) and the size (offset 4)
    /// are exchanged one field at a time.
    /// </summary>
    internal static unsafe void SwapLists(std.kk* self, std.kk* other) {
        ein((std._Container_base0*)self, (std._Container_base0*)other);
        uint size;
        std.kx* head = (std.kx*)*(int*)self;
        *(int*)self = *(int*)other;
        *(int*)other = (int)head;
        size = (uint)(*(int*)((nint)self + 4));
        *(int*)((nint)self + 4) = *(int*)((nint)other + 4);
        *(int*)((nint)other + 4) = (int)size;
    }
    /// <summary>
    /// Stores only the node pointer; the list argument is not used.
    /// </summary>
    internal static unsafe std.kb* InitListIterator(std.kb* self, std.kx* node, std.ky* list) {
        *(int*)self = (int)node;
        return self;
    }
    /// <summary>
    /// Returns true when left orders before right, using the same text and length rules as
    /// CompareString. The result is marshalled as a one-byte bool.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool StringLess(std.ch* left, std.ch* right) {
        sbyte* text;
        uint length = (uint)(*(int*)((nint)right + 16));
        if (16u <= (uint)(*(int*)((nint)right + 20))) {
            text = (sbyte*)*(int*)right;
        } else {
            text = (sbyte*)right;
        }
        return ddt(left, 0u, (uint)(*(int*)((nint)left + 16)), text, length) < 0;
    }
    /// <summary>
    /// Returns true when the comparison reports zero, meaning equal length and equal contents.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool StringEquals(std.ch* left, std.ch* right) {
        sbyte* text;
        uint length = (uint)(*(int*)((nint)right + 16));
        if (16u <= (uint)(*(int*)((nint)right + 20))) {
            text = (sbyte*)*(int*)right;
        } else {
            text = (sbyte*)right;
        }
        return ddt(left, 0u, (uint)(*(int*)((nint)left + 16)), text, length) == 0;
    }
    /// <summary>
    /// Appends t to the stream's buffer and returns the stream so calls can be chained.
    /// </summary>
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, std.ch* t) {
        // When the word at offset 4 equals 800, nothing is created or written and the stream is
        // returned unchanged.
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                // The 152-byte buffer is created lazily on the first append and kept at offset 8,
                // so later appends reuse it. If @new returns null, null is stored and the next
                // append tries to allocate again.
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                // If dfv throws, constructed stays false and the raw memory is freed before the
                // exception continues.
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            // This overload writes the text through crf. The other overloads cast t to a byte
            // pointer and use cwz instead.
            crf(*(int*)((nint)stream + 8), t);
        }
        return stream;
    }
    /// <summary>
    /// Elements are 28 bytes apart, with a text field at offset 4 of each. Only that field is
    /// released through cqe; the allocator is not used. An empty range (first == last) does
    /// nothing.
    /// </summary>
    internal static unsafe void DestroyPairRange(std.kl* first, std.kl* last, std.kw* allocator) {
        std.kl* current = first;
        if ((nint)first != (nint)last) {
            do {
                cqe((std.ch*)((nint)current + 4), true, 0u);
                current = (std.kl*)((nint)current + 28);
            } while ((nint)current != (nint)last);
        }
    }
    /// <summary>
    /// The embedded part at offset 80 is finalized with dfw before egn runs on the same address.
    /// </summary>
    internal static unsafe void DestroyOutputStringStream(std.ep* self) {
        std.ep* buffer = (std.ep*)((nint)self + 80);
        dfw(buffer);
        egn((std.ef*)buffer);
    }
    /// <summary>
    /// When bit 0 of offset 60 is set, the owned storage is released first. The pointer areas are
    /// then reset, offset 56 is zeroed and bit 0 is cleared, so a second call skips the release.
    /// </summary>
    internal static unsafe void TidyStringBuffer(std.er* self) {
        if ((*(int*)((nint)self + 60) & 1) != 0) {
            if (eha((std.ed*)self) != null) {
                ehd((std.ed*)self);
            } else {
                ehb((std.ed*)self);
            }
            egx((std.ed*)self);
            delete((void*)egx((std.ed*)self));
        }
        ehc((std.ed*)self, 0, 0, 0);
        ehe((std.ed*)self, 0, 0);
        *(int*)((nint)self + 56) = 0;
        *(int*)((nint)self + 60) = *(int*)((nint)self + 60) & -2;
    }
    /// <summary>
    /// Maps mode bits to state bits. Bit 1 absent starts from 4, otherwise 0. Bit 2 absent adds 2,
    /// bit 8 adds 8, and bit 4 adds 16.
    /// </summary>
    internal static unsafe int GetStringBufferState(std.er* self, int mode) {
        int state = 0;
        int initial;
        if ((mode & 1) != 0) {
            initial = state;
        } else {
            initial = 4;
        }
        // Examples: mode 0 gives 4|2 = 6, mode 1 gives 2, mode 3 gives 0, and mode 4 gives 4|2|16
        // = 22.
        state = initial;
        if ((mode & 2) == 0) {
            state = state | 2;
        }
        if ((mode & 8) != 0) {
            state = state | 8;
        }
        if ((mode & 4) != 0) {
            state = state | 16;
        }
        return state;
    }
    /// <summary>
    /// Copies the two 32-bit words; the third parameter is ignored.
    /// </summary>
    internal static unsafe std.kz* CopyPair(std.kz* self, std.kz* other, void** unused) {
        *(int*)self = *(int*)other;
        *(int*)((nint)self + 4) = *(int*)((nint)other + 4);
        return self;
    }
    /// <summary>
    /// Writes n into a buffer that ends at the pointer stored at offset 4. The start of the text is
    /// stored at offset 0, and the method returns true.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool FormatSignedInteger(boost.detail.fr* self, long n) {
        long magnitude;
        if (n < 0L) {
            magnitude = -n;
        } else {
            magnitude = n;
        }
        sbyte* sign;
        // dhk formats the magnitude and returns where the digits begin. That address becomes the
        // start at offset 0.
        sbyte* start = dhk((ulong)magnitude, *(int*)((nint)self + 4));
        *(int*)self = (int)start;
        // For negative n, the start moves back one byte and a '-' (45) is written there. For
        // example, -42 ends up as "-42".
        if (n < 0L) {
            sign = (sbyte*)((nint)start - 1);
            *(int*)self = (int)sign;
            *sign = 45;
        }
        return true;
    }
    /// <summary>
    /// Copies a zero-terminated string, terminator included, into memory obtained from ejd. The
    /// other two parameters are not used.
    /// </summary>
    internal static unsafe sbyte* DuplicateString(sbyte* source, sbyte* unused, _Cvtvec* conversion) {
        uint length;
        sbyte* end = source;
        if (*source != 0) {
            do {
                end = (sbyte*)((nint)end + 1);
            } while (*end != 0);
        }
        // The +1 counts the terminator, so "abc" gives 4 and an empty string gives 1.
        length = (uint)(int)((nint)end - (nint)source + 1);
        sbyte* copy = (sbyte*)ejd(length);
        if (0u < length) {
            // The distance between the two blocks is fixed. Each byte is written to source+offset
            // while source itself advances, which lands it at the same position in the copy.
            int offset = (int)((nint)copy - (nint)source);
            do {
                *(sbyte*)(offset + (nint)source) = *source;
                length = length - 1u;
                source = (sbyte*)((nint)source + 1);
            } while (length > 0u);
        }
        return copy;
    }
    /// <summary>
    /// Releases the value part at offset 16 through czy, then frees the node itself.
    /// </summary>
    internal static unsafe void FreeMapNode(std.en* self, std.fj* node) {
        czy((std.fo*)((nint)node + 16), 0u);
        delete((void*)node);
    }
    /// <summary>
    /// Builds a 28-byte element in place at target. The first word is copied, and the text at
    /// offset 4 is initialized as empty and then filled from value's text.
    /// </summary>
    internal static unsafe void ConstructPair(std.kv* self, std.kl* target, std.kl* value) {
        std.ch* text;
        bool constructed = false;
        try {
            if (target != null) {
                *(int*)target = *(int*)value;
                // The two words at offsets 16 and 20 are zeroed so that cqe with false starts from
                // a known empty state before cpz copies.
                text = (std.ch*)((nint)target + 4);
                *(int*)((nint)text + 16) = 0;
                *(int*)((nint)text + 20) = 0;
                cqe(text, false, 0u);
                cpz(text, (std.ch*)((nint)value + 4));
            }
            constructed = true;
        } finally {
            // On a throw, the target slot is released and the exception continues.
            if (!constructed) {
                delete((void*)target, (void*)target);
            }
        }
    }
    /// <summary>
    /// Writes self's first word into result and returns result.
    /// </summary>
    internal static unsafe std.lf* GetListBegin(std.kk* self, std.lf* result) {
        *(int*)result = *(int*)self;
        return result;
    }
    /// <summary>
    /// Each of these initializers stores the result of ehq or ehr into its own static field.
    /// </summary>
    internal static unsafe void InitFirstCategoryA() {
        bei = ehq();
    }
    internal static unsafe void InitSecondCategoryA() {
        bfa = ehq();
    }
    internal static unsafe void InitThirdCategoryA() {
        beq = ehr();
    }
    /// <summary>
    /// Forwards to eji with a second argument of 0.
    /// </summary>
    internal static unsafe ulong GetFileSize(boost.filesystem.path* p) {
        return eji(p, 0);
    }
    /// <summary>
    /// Creates a 24-byte object from sessionPath with djf and keeps it in the static field ben, not
    /// inside self. Self is returned without being written to.
    /// </summary>
    internal static unsafe Zalnotor.SessionLifetimeController* ConstructSessionLifetimeController(Zalnotor.SessionLifetimeController* self, std.ch* sessionPath) {
        Zalnotor.SessionFiles* memory = (Zalnotor.SessionFiles*)@new(24u);
        bool constructed = false;
        Zalnotor.SessionFiles* files;
        try {
            if (memory != null) {
                files = djf(memory, sessionPath);
            } else {
                files = null;
            }
            constructed = true;
        } finally {
            if (!constructed) {
                delete((void*)memory);
            }
        }
        // Because ben is static, it holds only the object from the most recent construction.
        ben = files;
        return self;
    }
    /// <summary>
    /// Releases the object's text part with cqe, frees it, and clears ben. When ben is already
    /// null, only the clear happens.
    /// </summary>
    internal static unsafe void DestroySessionLifetimeController(Zalnotor.SessionLifetimeController* self) {
        Zalnotor.SessionFiles* files = ben;
        if (ben != null) {
            cqe((std.ch*)files, true, 0u);
            delete((void*)files);
        }
        ben = null;
    }
    /// <summary>
    /// Appends a 24-byte element by copy-constructing it at the end pointer. It uses the same
    /// in-array check and index re-derivation as the 4-byte append.
    /// </summary>
    internal static unsafe void PushBackString(std.lr* self, std.ch* value) {
        uint last = (uint)(*(int*)((nint)self + 4));
        bool inside = !((nuint)(nint)value >= last) && !((uint)(*(int*)self) > (nuint)(nint)value);
        if (inside) {
            // Dividing by 24 turns the byte distance into an element index. For example, 48 bytes
            // past begin gives index 2, and the source is re-read at base + 48.
            nint index = ((nint)value - *(int*)self) / 24;
            if ((int)last == *(int*)((nint)self + 8)) {
                djw(self, 1u);
            }
            std.ch* source = (std.ch*)(index * 24 + *(int*)self);
            std.ch* slot = (std.ch*)*(int*)((nint)self + 4);
            bool stored = false;
            try {
                if (slot != null) {
                    *(int*)((nint)slot + 16) = 0;
                    *(int*)((nint)slot + 20) = 0;
                    // The new element's offsets 16 and 20 are zeroed and it is made empty before
                    // cpz copies the source into it.
                    cqe(slot, false, 0u);
                    cpz(slot, source);
                }
                stored = true;
            } finally {
                if (!stored) {
                    delete((void*)slot, (void*)slot);
                }
            }
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 24;
        } else {
            if ((int)last == *(int*)((nint)self + 8)) {
                djw(self, 1u);
            }
            std.ch* slot = (std.ch*)*(int*)((nint)self + 4);
            bool stored = false;
            try {
                if (slot != null) {
                    *(int*)((nint)slot + 16) = 0;
                    *(int*)((nint)slot + 20) = 0;
                    cqe(slot, false, 0u);
                    cpz(slot, value);
                }
                stored = true;
            } finally {
                if (!stored) {
                    delete((void*)slot, (void*)slot);
                }
            }
            *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + 24;
        }
    }
    /// <summary>
    /// Same as tidying: destroy the elements, free the block and zero the pointers.
    /// </summary>
    internal static unsafe void DestroyStringVector(std.lr* self) {
        TidyStringVector(self);
    }
    /// <summary>
    /// Allocates 328 bytes and copy-constructs from self through djg. Returns null if the
    /// allocation returned null, and frees the memory if djg throws.
    /// </summary>
    internal static unsafe Zalnotor.ls* CloneObject(Zalnotor.ls* self) {
        Zalnotor.ls* memory = (Zalnotor.ls*)@new(328u);
        bool constructed = false;
        Zalnotor.ls* clone;
        try {
            if (memory != null) {
                clone = djg(memory, self);
            } else {
                clone = null;
            }
            constructed = true;
        } finally {
            if (!constructed) {
                delete((void*)memory);
            }
        }
        return clone;
    }
    /// <summary>
    /// Each element in [begin, end) is destroyed before the block is freed. The three pointers are
    /// then zeroed, and a zero begin makes the call a no-op.
    /// </summary>
    internal static unsafe void TidyStringVector(std.lr* self) {
        if (*(int*)self != 0) {
            ega((std._Container_base0*)self);
            DestroyStringRange(self, (std.ch*)*(int*)self, (std.ch*)*(int*)((nint)self + 4));
            delete((void*)*(int*)self);
            *(int*)self = 0;
            *(int*)((nint)self + 4) = 0;
            *(int*)((nint)self + 8) = 0;
        }
    }
    /// <summary>
    /// Walks the range in 24-byte steps and calls cqe with true on each element. An empty range
    /// does nothing.
    /// </summary>
    internal static unsafe void DestroyStringRange(std.lr* self, std.ch* first, std.ch* last) {
        std.ch* current = first;
        if ((nint)first != (nint)last) {
            do {
                cqe(current, true, 0u);
                current = (std.ch*)((nint)current + 24);
            } while ((nint)current != (nint)last);
        }
    }
    /// <summary>
    /// Delegates to dlq on the base part.
    /// </summary>
    internal static unsafe void DestroySentry(std.cx.sentry* self) {
        dlq((std.cx._Sentry_base*)self);
    }
    internal static unsafe void InitFirstCategoryB() {
        bgz = ehq();
    }
    internal static unsafe void InitSecondCategoryB() {
        bih = ehq();
    }
    internal static unsafe void InitThirdCategoryB() {
        bht = ehr();
    }
    /// <summary>
    /// Calls cqg on the start of the object with true.
    /// </summary>
    internal static unsafe void DestroyDirectoryEntry(boost.filesystem.directory_entry* self) {
        cqg((std.cz*)self, true, 0u);
    }
    /// <summary>
    /// The word at offset 4 is passed to ckj only when it is nonzero, so an empty holder needs no
    /// release.
    /// </summary>
    internal static unsafe void ReleaseDirectoryIterator(boost.filesystem.directory_iterator* self) {
        uint counter = (uint)(*(int*)((nint)self + 4));
        if (counter != 0u) {
            ckj(counter);
        }
    }
    /// <summary>
    /// Releases the locale member at offset 4.
    /// </summary>
    internal static unsafe void DestroyClassifier(boost.algorithm.detail.is_classifiedF* self) {
        cjl((std.locale*)((nint)self + 4));
    }
    /// <summary>
    /// The member at offset 112 is finalized with dls, then egn runs on the same address.
    /// </summary>
    internal static unsafe void DestroyFileStream(std.lw* self) {
        std.lw* stream = (std.lw*)((nint)self + 112);
        dls(stream);
        egn((std.ef*)stream);
    }
    /// <summary>
    /// Same teardown as DestroyFileStream, applied through a cast.
    /// </summary>
    internal static unsafe void DestroyLineReader(Zalnotor.LineReader* self) {
        Zalnotor.LineReader* stream = (Zalnotor.LineReader*)((nint)self + 112);
        dls((std.lw*)stream);
        egn((std.ef*)stream);
    }
    /// <summary>
    /// Same rule as the other holders: release the offset-4 word only when it is nonzero.
    /// </summary>
    internal static unsafe void ReleaseSharedPointer(boost.ly* self) {
        uint counter = (uint)(*(int*)((nint)self + 4));
        if (counter != 0u) {
            ckj(counter);
        }
    }
    /// <summary>
    /// Zeroes both words, giving an empty pointer and counter.
    /// </summary>
    internal static unsafe boost.dp* InitEmptyPointer(boost.dp* self) {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        return self;
    }
    /// <summary>
    /// Same pattern as the other CloneObject, but it constructs with dlc.
    /// </summary>
    internal static unsafe Zalnotor.lx* CloneObject(Zalnotor.lx* self) {
        Zalnotor.lx* memory = (Zalnotor.lx*)@new(328u);
        bool constructed = false;
        Zalnotor.lx* clone;
        try {
            if (memory != null) {
                clone = dlc(memory, self);
            } else {
                clone = null;
            }
            constructed = true;
        } finally {
            if (!constructed) {
                delete((void*)memory);
            }
        }
        return clone;
    }
    internal static unsafe void FreeBuffer(std.me* self) {
        delete((void*)*(int*)self);
    }
    /// <summary>
    /// Prepares a file-backed buffer: it records the open flag, resets the pointer areas, and binds
    /// them to the file fields when a file is given.
    /// </summary>
    internal static unsafe void InitFileBuffer(std.et* self, _iobuf* file, std.et._Initfl which) {
        _iobuf* count;
        sbyte** next;
        // The byte at offset 76 becomes 1 only when which is _Openfl.
        int isOpen = which == std.et._Initfl._Openfl ? 1 : 0;
        *(sbyte*)((nint)self + 76) = (sbyte)isOpen;
        *(sbyte*)((nint)self + 69) = 0;
        eju((std.ed*)self);
        // With a null file the areas stay in the state the first eju call left, and offset 80
        // stores null.
        if (file != null) {
            next = (sbyte**)((nint)file + 8);
            count = (_iobuf*)((nint)file + 4);
            eju((std.ed*)self, next, (sbyte**)file, (int*)count, next, (sbyte**)file, (int*)count);
        }
        *(int*)((nint)self + 80) = (int)file;
        *(int*)((nint)self + 72) = bhw;
        *(int*)((nint)self + 64) = 0;
    }
    /// <summary>
    /// Only acts when egx reports the area at self+68. The range is then reset using offset 56 as
    /// both start and current position and offset 60 as the end.
    /// </summary>
    internal static unsafe void ResetBackBuffer(std.et* self) {
        if ((nint)egx((std.ed*)self) == (nint)self + 68) {
            int end = *(int*)((nint)self + 60);
            ehc((std.ed*)self, *(int*)((nint)self + 56), *(int*)((nint)self + 56), end);
        }
    }
    /// <summary>
    /// Stores only the node; the tree argument is ignored.
    /// </summary>
    internal static unsafe std.mj* InitTreeIterator(std.mj* self, std.mg* node, std.mi* tree) {
        *(int*)self = (int)node;
        return self;
    }
    /// <summary>
    /// Frees a subtree. It recurses into the child at offset 8 and loops down the child at offset
    /// 0, releasing each node's value at offset 16 before freeing the node.
    /// </summary>
    internal static unsafe void EraseTree(std.mb* self, std.mg* root) {
        std.mg* node = root;
        // A nonzero byte at offset 13 marks a node where erasure stops, so such a root leaves the
        // tree untouched.
        if (*(sbyte*)((nint)root + 13) == 0) {
            do {
                // Recursion covers one side; the loop handles the other side iteratively, which
                // keeps the recursion depth to one branch per level.
                EraseTree(self, (std.mg*)*(int*)((nint)node + 8));
                node = (std.mg*)*(int*)node;
                dnu((std.md*)((nint)root + 16));
                delete((void*)root);
                root = node;
            } while (*(sbyte*)((nint)node + 13) == 0);
        }
    }
    /// <summary>
    /// Same lazy-buffer logic as the first overload. t is written through cwz as a byte pointer;
    /// this and each following overload differ only in the type of t.
    /// </summary>
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, g.ag* t) {
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            cwz(*(int*)((nint)stream + 8), (sbyte*)t);
        }
        return stream;
    }
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, g.ad* t) {
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            cwz(*(int*)((nint)stream + 8), (sbyte*)t);
        }
        return stream;
    }
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, g.ap* t) {
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            cwz(*(int*)((nint)stream + 8), (sbyte*)t);
        }
        return stream;
    }
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, g.i* t) {
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            cwz(*(int*)((nint)stream + 8), (sbyte*)t);
        }
        return stream;
    }
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, g.bp* t) {
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            cwz(*(int*)((nint)stream + 8), (sbyte*)t);
        }
        return stream;
    }
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, g.ae* t) {
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            cwz(*(int*)((nint)stream + 8), (sbyte*)t);
        }
        return stream;
    }
    internal static unsafe log4cpp.CategoryStream* AppendToCategoryStream(log4cpp.CategoryStream* stream, g.bw* t) {
        if (*(int*)((nint)stream + 4) != 800) {
            if (*(int*)((nint)stream + 8) == 0) {
                std.ep* memory = (std.ep*)@new(152u);
                std.ep* buffer;
                bool constructed = false;
                try {
                    if (memory != null) {
                        buffer = dfv(memory, 2, 1);
                    } else {
                        buffer = null;
                    }
                    constructed = true;
                } finally {
                    if (!constructed) {
                        delete((void*)memory);
                    }
                }
                *(int*)((nint)stream + 8) = (int)buffer;
            }
            cwz(*(int*)((nint)stream + 8), (sbyte*)t);
        }
        return stream;
    }
    /// <summary>
    /// Does nothing; there is no state to release.
    /// </summary>
    internal static unsafe void DestroyTrivial(std.ju* self) {
    }
    /// <summary>
    /// Does nothing with the node pointer.
    /// </summary>
    internal static unsafe void DestroyNodePointer(std.mk* self, std.mg** node) {
    }
    /// <summary>
    /// Allocates room for count 48-byte nodes. A count of 0 returns null without calling eii.
    /// </summary>
    internal static unsafe std.mg* AllocateTreeNodes(uint count, std.mg* unused) {
        void* memory = null;
        if (count != 0u) {
            // The cap keeps count*48 within 32 bits: 89478485*48 = 4294967280. A larger count
            // leaves memory null and goes to the failure path.
            if (count <= 89478485u) {
                memory = @new(count * 48u);
            }
            // Both an over-cap count and a null result from @new call eii and then return null.
            if (memory == null) {
                eii();
                return null;
            }
        }
        return (std.mg*)memory;
    }
    /// <summary>
    /// Releases the value at offset 16 and then frees the node.
    /// </summary>
    internal static unsafe void FreeTreeNode(std.mb* self, std.mg* node) {
        dnu((std.md*)((nint)node + 16));
        delete((void*)node);
    }
    /// <summary>
    /// Passes the word at offset 12 to doe.
    /// </summary>
    internal static unsafe void DisposeHolder(boost.detail.mm* self) {
        doe(*(int*)((nint)self + 12));
    }
    /// <summary>
    /// Returns null for any type argument.
    /// </summary>
    internal static unsafe void* GetDeleter(boost.detail.mm* self, type_info* type) {
        return null;
    }
    internal static unsafe void* GetUntypedDeleter(boost.detail.mm* self) {
        return null;
    }
    internal static unsafe void InitFirstCategoryC() {
        blf = ehq();
    }
    internal static unsafe void InitSecondCategoryC() {
        bmx = ehq();
    }
    internal static unsafe void InitThirdCategoryC() {
        blv = ehr();
    }
    /// <summary>
    /// Two iterators whose positions (offset 16) are both -1 compare equal whatever their offset-4
    /// values are. Otherwise both offset 4 and the position must match.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IteratorEquals(Zalnotor.XmlNode.const_iterator* self, Zalnotor.XmlNode.const_iterator* rhs) {
        int position = *(int*)((nint)self + 16);
        if (position == -1 && *(int*)((nint)rhs + 16) == -1) {
            return true;
        }
        return *(int*)((nint)self + 4) == *(int*)((nint)rhs + 4) && position == *(int*)((nint)rhs + 16);
    }
    /// <summary>
    /// Releases the counter of the holder at offset 8 only when it is nonzero.
    /// </summary>
    internal static unsafe void DestroyConstIterator(Zalnotor.XmlNode.const_iterator* self) {
        uint counter;
        da* holder = (da*)((nint)self + 8);
        counter = (uint)(*(int*)((nint)holder + 4));
        if (counter != 0u) {
            ckj(counter);
        }
    }
    /// <summary>
    /// Copies the leading byte, then rebuilds the text at offset 4 as empty and copies all of rhs's
    /// text into it. Passing uint.MaxValue as the count takes everything from position 0.
    /// </summary>
    internal static unsafe Zalnotor.ZalnotorIp* AssignZalnotorIp(Zalnotor.ZalnotorIp* self, Zalnotor.ZalnotorIp* rhs) {
        *(byte*)self = *(byte*)rhs;
        std.ch* address = (std.ch*)((nint)self + 4);
        *(int*)((nint)address + 16) = 0;
        *(int*)((nint)address + 20) = 0;
        cqe(address, false, 0u);
        cqb(address, (std.ch*)((nint)rhs + 4), 0u, uint.MaxValue);
        return self;
    }
    /// <summary>
    /// Sets the state code at offset 4 to 0. Other fields are left as they are.
    /// </summary>
    internal static unsafe void ResetStatus(Zalnotor.XmlMigrationStatus* self) {
        *(int*)((nint)self + 4) = 0;
    }
    internal static unsafe void SetHost(Zalnotor.XmlMigrationStatus* self, std.ch* host_) {
        ell((std.ch*)((nint)self + 36), host_);
    }
    /// <summary>
    /// Sets the state code to 1 and stores the operation at offset 8.
    /// </summary>
    internal static unsafe void SetAgentOperation(Zalnotor.XmlMigrationStatus* self, Zalnotor.MigrationStatus.agentOperation agop_) {
        *(int*)((nint)self + 4) = 1;
        *(int*)((nint)self + 8) = (int)agop_;
    }
    internal static unsafe void SetSpeed(Zalnotor.XmlMigrationStatus* self, std.ch* speed_) {
        ell((std.ch*)((nint)self + 60), speed_);
    }
    internal static unsafe void SetSecondState(Zalnotor.XmlMigrationStatus* self) {
        *(int*)((nint)self + 4) = 2;
    }
    /// <summary>
    /// Sets state 3 and stores both totals at offsets 84 and 132.
    /// </summary>
    internal static unsafe void SetTotals(Zalnotor.XmlMigrationStatus* self, std.ch* total_, std.ch* size_total_) {
        *(int*)((nint)self + 4) = 3;
        Zalnotor.XmlMigrationStatus* sizeTotal;
        Zalnotor.XmlMigrationStatus* total = (Zalnotor.XmlMigrationStatus*)((nint)self + 84);
        ell((std.ch*)total, total_);
        sizeTotal = (Zalnotor.XmlMigrationStatus*)((nint)self + 132);
        ell((std.ch*)sizeTotal, size_total_);
        // The totals are also copied into the remaining fields at 108 and 156, the same fields
        // SetLeft and SetSizeLeft write, so the remaining values start equal to the totals.
        ell((std.ch*)((nint)self + 108), (std.ch*)total);
        ell((std.ch*)((nint)self + 156), (std.ch*)sizeTotal);
    }
    /// <summary>
    /// Sets state 3 and overwrites the remaining count at offset 108.
    /// </summary>
    internal static unsafe void SetLeft(Zalnotor.XmlMigrationStatus* self, std.ch* left_) {
        *(int*)((nint)self + 4) = 3;
        ell((std.ch*)((nint)self + 108), left_);
    }
    /// <summary>
    /// Sets state 3 and writes offset 180, the field SetCurrentItem also fills.
    /// </summary>
    internal static unsafe void SetCurrentSizeLeft(Zalnotor.XmlMigrationStatus* self, std.ch* sizeLeft) {
        *(int*)((nint)self + 4) = 3;
        ell((std.ch*)((nint)self + 180), sizeLeft);
    }
    internal static unsafe void SetSizeLeft(Zalnotor.XmlMigrationStatus* self, std.ch* size_left_) {
        *(int*)((nint)self + 4) = 3;
        ell((std.ch*)((nint)self + 156), size_left_);
    }
    /// <summary>
    /// Stores the name and size. The size is also copied to offset 180, so the current remaining
    /// size starts at the item's full size. The state code is not changed.
    /// </summary>
    internal static unsafe void SetCurrentItem(Zalnotor.XmlMigrationStatus* self, std.ch* name_, std.ch* size_) {
        ell((std.ch*)((nint)self + 204), name_);
        Zalnotor.XmlMigrationStatus* size = (Zalnotor.XmlMigrationStatus*)((nint)self + 228);
        ell((std.ch*)size, size_);
        ell((std.ch*)((nint)self + 180), (std.ch*)size);
    }
    internal static unsafe void SetFourthState(Zalnotor.XmlMigrationStatus* self) {
        *(int*)((nint)self + 4) = 4;
    }
    /// <summary>
    /// Sets state 5 and stores the two totals at offsets 252 and 276.
    /// </summary>
    internal static unsafe void SetAccountDomainTotals(Zalnotor.XmlMigrationStatus* self, std.ch* accounts_total_, std.ch* domains_total_) {
        *(int*)((nint)self + 4) = 5;
        ell((std.ch*)((nint)self + 252), accounts_total_);
        ell((std.ch*)((nint)self + 276), domains_total_);
    }
    /// <summary>
    /// Sets state 5 and stores the two counts at offsets 300 and 324.
    /// </summary>
    internal static unsafe void SetAccountDomainCounts(Zalnotor.XmlMigrationStatus* self, std.ch* accounts_, std.ch* domains_) {
        *(int*)((nint)self + 4) = 5;
        ell((std.ch*)((nint)self + 300), accounts_);
        ell((std.ch*)((nint)self + 324), domains_);
    }
    /// <summary>
    /// Stores the name at offset 348 and the type at offset 372 without touching the state code.
    /// </summary>
    internal static unsafe void SetObject(Zalnotor.XmlMigrationStatus* self, std.ch* objectName, Zalnotor.MigrationStatus.objectType type) {
        ell((std.ch*)((nint)self + 348), objectName);
        *(int*)((nint)self + 372) = (int)type;
    }
    /// <summary>
    /// Releases the text at offset 4 with cqe and true.
    /// </summary>
    internal static unsafe void DestroyZalnotorIp(Zalnotor.ZalnotorIp* self) {
        cqe((std.ch*)((nint)self + 4), true, 0u);
    }
    internal static unsafe void FreeBuffer(std.eo* self) {
        delete((void*)*(int*)self);
    }
    internal static unsafe void FreeBuffer(std.nb* self) {
        delete((void*)*(int*)self);
    }
    /// <summary>
    /// Zeroes both words and then stores the result of drh on self as the first word.
    /// </summary>
    internal static unsafe std.na* InitTree(std.na* self, std.fc* comparer, std.nd* allocator) {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)self = (int)drh((std.ne*)self);
        return self;
    }
    /// <summary>
    /// Same erasure as the other EraseTree; node values at offset 16 are released with dsa.
    /// </summary>
    internal static unsafe void EraseTree(std.na* self, std.ng* root) {
        std.ng* node = root;
        if (*(sbyte*)((nint)root + 13) == 0) {
            do {
                EraseTree(self, (std.ng*)*(int*)((nint)node + 8));
                node = (std.ng*)*(int*)node;
                dsa((std.ni*)((nint)root + 16));
                delete((void*)root);
                root = node;
            } while (*(sbyte*)((nint)node + 13) == 0);
        }
    }
    internal static unsafe std.nj* InitTreeIterator(std.nj* self, std.ng* node, std.nh* tree) {
        *(int*)self = (int)node;
        return self;
    }
    /// <summary>
    /// Allocates room for count 68-byte nodes with the same failure handling as the 48-byte
    /// version.
    /// </summary>
    internal static unsafe std.ng* AllocateTreeNodes(uint count, std.ng* unused) {
        void* memory = null;
        if (count != 0u) {
            // 63161283*68 = 4294967244, the largest product that fits in 32 bits; larger counts go
            // to the failure path.
            if (count <= 63161283u) {
                memory = @new(count * 68u);
            }
            if (memory == null) {
                eii();
                return null;
            }
        }
        return (std.ng*)memory;
    }
    internal static unsafe void FreeTreeNode(std.na* self, std.ng* node) {
        dsa((std.ni*)((nint)node + 16));
        delete((void*)node);
    }
    internal static unsafe void InitFirstCategoryD() {
        bom = ehq();
    }
    internal static unsafe void InitSecondCategoryD() {
        bou = ehq();
    }
    internal static unsafe void InitThirdCategoryD() {
        boq = ehr();
    }
    /// <summary>
    /// Combines hours, minutes and seconds with a scale of 1000000 per second and adds fs. A
    /// negative input makes the whole result negative.
    /// </summary>
    internal static long ToTicks(int hours, int minutes, int seconds, long fs) {
        // Example: (1, 2, 3, 5) gives ((60+2)*60+3)*1000000+5 = 3723000005. The 60L factors widen
        // to long before multiplying.
        if (hours >= 0 && minutes >= 0 && seconds >= 0 && fs >= 0L) {
            return ((hours * 60L + minutes) * 60L + seconds) * 1000000L + fs;
        }
        // If any one part is negative, every part is replaced by its absolute value and the
        // combined sum is negated.
        int absHours, absMinutes, absSeconds;
        if (hours < 0) {
            absHours = -hours;
        } else {
            absHours = hours;
        }
        if (minutes < 0) {
            absMinutes = -minutes;
        } else {
            absMinutes = minutes;
        }
        if (seconds < 0) {
            absSeconds = -seconds;
        } else {
            absSeconds = seconds;
        }
        long absFraction;
        if (fs < 0L) {
            absFraction = -fs;
        } else {
            absFraction = fs;
        }
        // Example: (-1, 30, 0, 0) gives -((1*60+30)*60*1000000) = -5400000000. The minutes count
        // toward the negative total even though they were positive.
        return -absFraction - ((absHours * 60L + absMinutes) * 60L + absSeconds) * 1000000L;
    }
}
