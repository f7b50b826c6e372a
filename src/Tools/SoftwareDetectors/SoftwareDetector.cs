/*
 * Base class for detectors: subclasses supply the name, version and detection, and may override
 * the executable lookup. GetProperty reads any public readable property by name through reflection
 * and throws when there is none.
 */
using System;
using System.Reflection;
using Common;

namespace Tools.SoftwareDetectors;

public abstract class SoftwareDetector : ISoftwareDetector
{
	public abstract string DisplayName { get; }

	public abstract string Version { get; }

	public abstract bool Detect();

	protected void Trace(string message, params object[] data)
	{
		Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data)
			.Submit();
	}

	public virtual string GetExecutable(object argument)
	{
		throw new NotSupportedException("E2067-02: detector [" + this + "] does not support executables.");
	}

	public virtual object GetProperty(string key)
	{
		PropertyInfo property = GetType().GetProperty(key);
		if (null == property || null == property.GetGetMethod())
		{
			throw new NotSupportedException("E2067-03: detector [" + this + "] does not support property " + key.Quote() + ".");
		}
		// For example, the key "Version" returns the detector's Version value.
		return property.GetGetMethod().Invoke(this, new object[0]);
	}
}
