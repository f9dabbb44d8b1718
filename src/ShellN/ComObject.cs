namespace ShellN
{
    /// <summary>
    /// Holds a COM object.
    /// </summary>
    internal class ComObject
    {
        public ComObject(object comObject)
        {
            Object = comObject;
        }

        /// <summary>
        /// Gets the wrapped object.
        /// </summary>
        public object Object { get; }
    }

    /// <summary>
    /// The generic alternative to the [ComObject] class.
    /// </summary>
    /// <typeparam name="T">The type of the wrapped COM object</typeparam>
    internal class ComObject<T> : ComObject
    {
        /// <summary>
        /// The base class stores the object. Object casts it back to T on every read.
        /// </summary>
        public ComObject(T comObject) : base(comObject) { }

        /// <summary>
        /// Gets the wrapped object as the specified type.
        /// </summary>
        public new T Object => (T)base.Object;
    }
}
