// Stand-in for Unity's engine exceptions (not Unity).
using System;

namespace UnityEngine
{
    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
    public class MissingComponentException : Exception { public MissingComponentException(string message) : base(message) { } }
}
