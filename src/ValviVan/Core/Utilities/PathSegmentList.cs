/*
 * Splits a file system path on the directory separator into segments and classifies it while
 * parsing: relative, drive-rooted, rooted without a drive, UNC ('\\host\share'), long ('\\?\') or
 * device ('\\.\'). The segments are the single source of truth. FullPath and Parent are computed
 * lazily from them, and Parents walks up the Parent chain until a root yields null. Combine, Clone
 * and StartWith build new instances from segment lists. Equality, ordering and hashing use the
 * instance's StringComparer, which defaults to OrdinalIgnoreCase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValviVan.Core.Utilities
{
    public sealed class PathSegmentList : IEquatable<PathSegmentList>, IComparable, IComparable<PathSegmentList>
    {
        /// <summary>
        /// Splitting "" yields one empty segment, which the trailing-empty rule drops, so this
        /// instance has no segments and FullPath is "".
        /// </summary>
        private static readonly PathSegmentList _empty = new PathSegmentList(string.Empty);

        public static PathSegmentList Empty => _empty;

        /// <summary>
        /// Splits only on Path.DirectorySeparatorChar, so "C:\a\b" becomes "C:", "a", "b". A null
        /// path reaches the other constructor as null and throws ArgumentNullException.
        /// </summary>
        public PathSegmentList(string path, StringComparer stringComparer = null)
            : this(path?.Split(Path.DirectorySeparatorChar), stringComparer)
        { }
        
        private readonly List<string> _list = new List<string>();

        public PathSegmentList(IEnumerable<string> pathComponents, StringComparer stringComparer = null)
        {
            if (pathComponents == null)
            {
                throw new ArgumentNullException(nameof(pathComponents));
            }

            StringComparer = stringComparer ?? StringComparer.OrdinalIgnoreCase;

            var pathSegments = pathComponents.ToArray();

            for (int i = 0; i < pathSegments.Length; i++)
            {
                string pathSegment = pathSegments[i];

                if (pathSegment == null)
                {
                    throw new ArgumentException(null, nameof(pathComponents));
                }

                // The leading segment decides rootedness. An empty first segment followed by more,
                // as from "\foo", marks a rooted path. A rooted first segment such as "C:" marks a
                // drive path.
                if (_list.Count == 0)
                {
                    if (pathSegment.Length == 0 && pathSegments.Length > 1)
                    {
                        IsAbsolute = true;

                        _list.Add(pathSegment);
                        continue;
                    }

                    if (Path.IsPathRooted(pathSegment))
                    {
                        IsAbsolute = true;
                        IsDrive = true;

                        _list.Add(pathSegment);
                        continue;
                    }
                }

                // An empty second segment in a rooted path means it began with two separators,
                // which is UNC unless the first segment ends with the volume separator. For "C:\"
                // the trailing empty segment is skipped, so "C:" alone is stored.
                if (_list.Count == 1 && IsAbsolute)
                {
                    if (pathSegment.Length == 0)
                    {
                        if (_list[0].Length == 0 ||
                            _list[0][_list[0].Length - 1] != Path.VolumeSeparatorChar)
                        {
                            IsUnc = true; // UNC absolute path like '\\host\share'
                        }

                        if (_list[0].Length != 0 && i == pathSegments.Length - 1)
                        {
                            continue; // ignore last empty string
                        }

                        _list.Add(pathSegment);
                        continue;
                    }
                }

                // After '\\', a third segment of '?' marks a long path, and '.' marks a device
                // path and clears UNC.
                if (_list.Count == 2 && IsUnc)
                {
                    if (pathSegment == @"?")
                    {
                        IsLong = true;

                        _list.Add(pathSegment);
                        continue;
                    }

                    if (pathSegment == @".")
                    {
                        IsDevice = true;
                        IsUnc = false;

                        _list.Add(pathSegment);
                        continue;
                    }
                }

                // A long path stays UNC only when its fourth segment is 'UNC' ignoring case, as in
                // '\\?\UNC\host\share'. '\\?\C:\x' becomes non-UNC.
                if (_list.Count == 3 && IsLong && !pathSegment.EqualsIgnoreCase(@"UNC"))
                {
                    IsUnc = false;
                }

                // A trailing separator leaves an empty last segment, which is dropped so "a\b\"
                // and "a\b" parse alike.
                if (pathSegment.Length == 0 && i == pathSegments.Length - 1)
                {
                    // ignore last empty string
                    continue;
                }

                if (!IOUtilities.PathIsValidFileName(pathSegment))
                {
                    throw new ArgumentException(null, nameof(pathComponents));
                }

                _list.Add(pathSegment);
            }

            // A UNC path needs the two empty segments plus host and share, and a long UNC path
            // needs six segments. Exactly two empty segments come from '\' alone, or from '\\'
            // once its trailing empty segment is dropped, and are kept as a plain rooted path.
            if (IsUnc)
            {
                if (IsLong && _list.Count < 6)
                {
                    throw new ArgumentException(null, nameof(pathComponents));
                }

                if (_list.Count == 2)
                {
                    // '\\'
                    IsUnc = false;
                }
                else if (_list.Count < 4)
                {
                    // '\\host' or '\\host\'
                    throw new ArgumentException(null, nameof(pathComponents));
                }
            }
            // A long or device prefix needs at least one segment after it.
            if (IsLong || IsDevice)
            {
                if (_list.Count < 4)
                {
                    // '\\?\' or '\\.\' with nothing after
                    throw new ArgumentException(null, nameof(pathComponents));
                }
            }

            // Both Lazy values read _list only on first access, not here.
            ResetFullPath();

            _parent = new Lazy<PathSegmentList>(GetParent);
        }

        public bool IsAbsolute { get; }
        public bool IsRelative => !IsAbsolute;

        public bool IsUnc { get; }
        public bool IsLong { get; }
        public bool IsDevice { get; }

        public bool IsDrive { get; }

        public StringComparer StringComparer { get; }

        public IReadOnlyList<string> Segments => _list;

        public string Last => _list.LastOrDefault();

        private Lazy<string> _fullPath;

        public string FullPath => _fullPath.Value;

        private void ResetFullPath()
        {
            _fullPath = new Lazy<string>(GetFullPath);
        }

        /// <summary>
        /// Joins segments with the separator. Empty leading segments reproduce leading separators,
        /// so '', '', 'host', 'share' gives '\\host\share'. A drive segment standing alone gets a
        /// trailing separator, so 'C:' gives 'C:\'.
        /// </summary>
        private string GetFullPath()
        {
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < _list.Count; i++)
            {
                if (i == 0)
                {
                    if (_list[0].EndsWith(Path.VolumeSeparatorChar.ToString()))
                    {
                        stringBuilder.Append(_list[0]);

                        if (_list.Count == 1)
                        {
                            stringBuilder.Append(Path.DirectorySeparatorChar);
                        }

                        continue;
                    }
                }
                
                if (i > 0)
                {
                    stringBuilder.Append(Path.DirectorySeparatorChar);
                }

                stringBuilder.Append(_list[i]);
            }

            return stringBuilder.ToString();
        }

        private readonly Lazy<PathSegmentList> _parent;

        public PathSegmentList Parent => _parent.Value;

        /// <summary>
        /// Recursive, and each level's Parent is cached in its own Lazy. The walk ends when
        /// GetParent returns null.
        /// </summary>
        public IEnumerable<PathSegmentList> Parents
        {
            get
            {
                if (Parent == null)
                {
                    yield break;
                }

                yield return Parent;

                foreach (var parent in Parent.Parents)
                {
                    yield return parent;
                }
            }
        }

        public IEnumerable<PathSegmentList> ThisAndParents
        {
            get
            {
                yield return this;

                foreach (var parent in Parents)
                {
                    yield return parent;
                }
            }
        }

        /// <summary>
        /// Returns null at each kind of root: '\\host\share' (four segments), '\\?\UNC\host\share'
        /// (six), '\\?\X' or '\\.\X' (four), any single segment, and '\'. Otherwise the last
        /// segment is dropped and the rest re-parsed, so 'C:\a' yields 'C:'.
        /// </summary>
        private PathSegmentList GetParent()
        {
            if (IsLong && IsUnc && _list.Count == 6)
            {
                return null;
            }
            if (IsUnc && _list.Count == 4)
            {
                return null;
            }
            if (IsLong || IsDevice)
            {
                if (_list.Count == 4)
                {
                    return null;
                }
            }
            if (_list.Count <= 1)
            {
                return null;
            }
            if (_list.Count == 2)
            {
                if (_list[0].Length == 0 && _list[1].Length == 0)
                {
                    return null;
                }
                // For '\foo' the root is built from the separator string. Re-parsing the lone
                // empty segment would drop it and give the empty relative path instead.
                if (IsAbsolute && !IsDrive)
                {
                    return new PathSegmentList(Path.DirectorySeparatorChar.ToString(), StringComparer);
                }
            }

            return new PathSegmentList(_list.Take(_list.Count - 1), StringComparer);
        }

        public PathSegmentList Clone()
        {
            return Combine(null);
        }

        /// <summary>
        /// Always returns a new instance, re-parsed from this instance's segments with its
        /// comparer. An absolute other replaces this path entirely. A relative other's segments are
        /// appended without re-validation, and the copy keeps this path's flags. For example,
        /// 'C:\a' combined with 'b\c' gives 'C:\a\b\c'.
        /// </summary>
        public PathSegmentList Combine(PathSegmentList other)
        {
            var clone = new PathSegmentList(Segments, StringComparer);

            if (other == null || other._list.Count == 0)
            {
                return clone;
            }

            if (other.IsAbsolute)
            {
                return other.Clone();
            }

            clone._list.AddRange(other._list);
            // Replaces the FullPath cache so it is built from the combined list.
            clone.ResetFullPath();

            return clone;
        }

        /// <summary>
        /// Tests for a segment-wise prefix using this instance's comparer. An equal-length match
        /// returns orEquals and leaves childPath null. Otherwise childPath holds the remaining
        /// segments: 'C:\a\b\c' against 'C:\a' gives 'b\c'.
        /// </summary>
        public bool StartWith(PathSegmentList value, bool orEquals, out PathSegmentList childPath)
        {
            childPath = null;

            if (value == null)
            {
                return false;
            }

            if (value._list.Count > _list.Count)
            {
                return false;
            }

            if (!orEquals && value._list.Count == _list.Count)
            {
                return false;
            }

            for (int i = 0; i < value._list.Count; i++)
            {
                if (StringComparer.Compare(_list[i], value._list[i]) != 0)
                {
                    return false;
                }
            }

            if (value._list.Count == _list.Count)
            {
                return orEquals;
            }

            childPath = new PathSegmentList(_list.Skip(value._list.Count), StringComparer);

            return true;
        }

        public override string ToString()
        {
            return FullPath;
        }

        #region IComparable Members

        int IComparable.CompareTo(object obj)
        {
            return CompareTo(obj as PathSegmentList);
        }

        public int CompareTo(PathSegmentList other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // Orders by segment count first, then by each segment in turn using StringComparer.
            int result = _list.Count.CompareTo(other._list.Count);
            // For example, 'z' sorts before 'a\b' because it has fewer segments.
            if (result != 0)
            {
                return result;
            }

            for (int i = 0; i < _list.Count; i++)
            {
                result = StringComparer.Compare(_list[i], other._list[i]);
                if (result != 0)
                {
                    return result;
                }
            }

            return 0;
        }

        /// <summary>
        /// Hashes the joined path with the comparer, so paths that Equals matches segment by
        /// segment under the same comparer hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.GetHashCode(FullPath);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PathSegmentList);
        }

        /// <summary>
        /// Flags are not compared. With the default comparer, 'C:\A' equals 'c:\a'.
        /// </summary>
        public bool Equals(PathSegmentList other)
        {
            if (other == null)
            {
                return false;
            }

            if (_list.Count != other._list.Count)
            {
                return false;
            }

            for (int i = 0; i < _list.Count; i++)
            {
                if (StringComparer.Compare(_list[i], other._list[i]) != 0)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool operator ==(PathSegmentList item1, PathSegmentList item2)
        {
            if (item1 is null)
            {
                return item2 is null;
            }

            return item1.Equals(item2);
        }

        public static bool operator !=(PathSegmentList item1, PathSegmentList item2)
        {
            if (item1 is null)
            {
                return !(item2 is null);
            }

            return !item1.Equals(item2);
        }

        #endregion
    }
}
