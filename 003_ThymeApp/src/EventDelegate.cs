/*
 * Looks up a method by name through reflection once, in the constructor, and stores it with a
 * target and a fixed argument array so that Execute can call it later.
 */
using System;
using System.Reflection;

namespace ThymeApp
{
    public class EventDelegate
    {
        private MethodInfo mMethod;
        private string mMethodName;
        private object mTarget;
        private object[] mArgs;

        // Static method from another class
        public EventDelegate(string staticMethodName, Type classType, params object[] parameters)
        {
            mTarget = null;
            mMethodName = staticMethodName;
            mArgs = parameters;
            Type type = classType;
            // GetMethod returns null when no method of that name exists and throws
            // AmbiguousMatchException when several overloads share the name.
            mMethod = type.GetMethod(staticMethodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        // Constructor for instance-based methods
        public EventDelegate(object target, string methodName, params object[] parameters)
        {
            mTarget = target;
            mMethodName = methodName;
            mArgs = parameters;
            Type type = mTarget.GetType();
            mMethod = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        //Invokes the event's method using the provided parameters
        public void Execute()
        {
            // mArgs must match the method's parameters in count and type; mTarget is null for
            // static methods.
            mMethod.Invoke(mTarget, mArgs);
        }
    }
}
