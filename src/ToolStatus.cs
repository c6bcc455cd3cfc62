namespace RallaDex;

/// Where a tool stands on this PC.
public enum ToolStatus { Get, Installed, Update, Working, Link, Soon, Broken }
