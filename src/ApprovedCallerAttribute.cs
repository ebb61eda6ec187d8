/// <summary>
/// Restricts a code path to callers from approved assemblies. The assembly carries one or more of
/// these attributes, each listing caller patterns. IsCallerApproved merges every pattern and walks
/// the current call stack. It returns true as soon as a frame from an outside assembly has a full
/// name matching some pattern. Frames from this assembly, or from any assembly with the same public
/// key token suffix, are passed over, so only outside code is judged. A failure to read the
/// attributes, an own name without a token, or no patterns at all yields false.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Assembly, Inherited = false, AllowMultiple = true)]
internal sealed class ApprovedCallerAttribute : System.Attribute
{
    private string[] patterns;

    public ApprovedCallerAttribute(params string[] callerPatterns)
    {
        this.CallerPatterns = callerPatterns;
    }

    private string[] CallerPatterns
    {
        get
        {
            return this.patterns;
        }
        set
        {
            this.patterns = value;
        }
    }

    /// <summary>
    /// Resolves the full name of the assembly of the frame method's reflected type. Returns null
    /// when the method, its reflected type or the assembly is absent, or when any step throws;
    /// IsCallerApproved skips such frames.
    /// </summary>
    private static string GetAssemblyName(System.Diagnostics.StackFrame frame)
    {
        var name = default(string);
        try
        {
            var method = frame.GetMethod();
            if (method != null)
            {
                var type = method.ReflectedType;
                if (type != null)
                {
                    var assembly = type.Assembly;
                    if (assembly != null)
                    {
                        name = assembly.FullName;
                    }
                }
            }
        }
        catch (System.Exception _)
        {
            name = null;
        }

        return name;
    }

    internal static bool IsCallerApproved()
    {
        var attributes = default(ApprovedCallerAttribute[]);
        try
        {
            attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(ApprovedCallerAttribute), false) as ApprovedCallerAttribute[];
        }
        catch (System.Exception _)
        {
            attributes = null;
        }

        // With no attributes, or only empty pattern lists, the method falls through to false.
        if (attributes != null && attributes.Length != 0)
        {
            var allPatterns = new System.Collections.Generic.List<string>();
            foreach (var attribute in attributes)
            {
                var callerPatterns = (string[])attribute.CallerPatterns;
                if (callerPatterns != null && callerPatterns.Length != 0)
                {
                    allPatterns.AddRange(callerPatterns);
                }
            }

            if (allPatterns != null && allPatterns.Count > 0)
            {
                var ownName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                var tokenIndex = ownName.LastIndexOf("PublicKeyToken=", System.StringComparison.OrdinalIgnoreCase);
                // The comparison token runs from "PublicKeyToken=" to the end of the own full
                // name. It is taken only when that text occurs after the start of the name;
                // otherwise no frame is checked and the result is false.
                if (tokenIndex > 0)
                {
                    var ownToken = ownName.Substring(tokenIndex);
                    var frames = (new System.Diagnostics.StackTrace()).GetFrames();
                    if (frames != null && frames.Length != 0)
                    {
                        // Frames run from this method outward, and every frame is tested rather
                        // than only the nearest outside one, so approval of any outer caller is
                        // enough.
                        foreach (var frame in frames)
                        {
                            var callerName = ApprovedCallerAttribute.GetAssemblyName(frame);
                            if ((callerName == ownName))
                            {
                                continue;
                            }

                            if (callerName == null)
                            {
                                continue;
                            }

                            var callerTokenIndex = callerName.LastIndexOf("PublicKeyToken=", System.StringComparison.OrdinalIgnoreCase);
                            if ((callerName.Substring(callerTokenIndex) == ownToken))
                            {
                                continue;
                            }

                            foreach (var pattern in allPatterns)
                            {
                                // A pattern is a ';'-separated list of pieces that must occur in
                                // the caller name in order, without overlap and ignoring case. For
                                // example, "Alpha;Beta" matches "Alpha.Tools, Beta": Alpha is
                                // found at 0, then Beta is searched from 5. It does not match
                                // "Beta, Alpha". An empty piece matches at the current position.
                                var parts = pattern.Split(';');
                                if (parts != null && parts.Length != 0)
                                {
                                    var position = 0;
                                    foreach (var part in parts)
                                    {
                                        position = callerName.IndexOf(part, position, System.StringComparison.OrdinalIgnoreCase);
                                        if (position < 0)
                                        {
                                            break;
                                        }

                                        position += part.Length;
                                    }

                                    // position is -1 only when a piece was not found; otherwise
                                    // this frame's name satisfies the whole pattern.
                                    if (position >= 0)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        return false;
    }
}
