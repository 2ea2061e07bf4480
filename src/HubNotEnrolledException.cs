namespace Alnorel.QMonitor.Hub;

/// <summary>The hub holds no usable key: the user must run <c>qmonitorhub enroll</c>.</summary>
public class HubNotEnrolledException(string message) : Exception(message);
