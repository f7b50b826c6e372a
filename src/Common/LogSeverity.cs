namespace Common
{
    /// <summary>
    /// The severity of a log message. Filters pass a message when its severity is greater than or
    /// equal to their minimum, and the console colors go by bands (detail, action, diversion,
    /// audit, observation, error, fatal), so the numeric order of the members is a rule. The
    /// values are also written by the binary log serializer: never renumber a member.
    /// Members spelled in more than one way are aliases of one value (so ToString may print either
    /// spelling).
    /// </summary>
    [PersistedEnumValues]
    public enum LogSeverity : int
    {
        /// <summary>No severity; a message of this severity passes only a filter set to none.</summary>
        none = 0,
        unspecified = none,

        // ===================================================================
        // below the detail band: default color, except the exact values
        // network, forward and restraint.

        trace = 10,
        Trace = trace,
        debug = 40,
        Debug = debug,
        DEBUG = debug,
        // Numbered debug levels, the lower number the more important; both above debug, so a
        // debug filter lets them through.
        debug5 = 41,
        debug2 = 42,
        /// <summary>Debug output of exclusive (stronger) operations, just above debug.</summary>
        debugx = 45,
        SemiDebug = debugx,
        network = 50,
        Network = network,
        forward = 60,
        restraint = 70,

        // ===================================================================
        // detail band (dark gray)

        detail = 100,
        object2 = 110,
        diagnostic = 120,
        verbose = 130,
        Verbose = verbose,

        // ===================================================================
        // action band (cyan)

        action = 200,
        pimp = 210,

        // ===================================================================
        // diversion band (magenta)

        diversion = 300,
        highlight = 310,

        // ===================================================================
        // audit band (white)

        audit = 400,
        security = 410,
        status = 420,
        message = 430,
        medium = 440,
        normal = 450,
        information = 460,
        info = information,
        Info = information,
        INFO = information,
        Information = information,
        SeverityInfomational = information,
        notice = 470,
        SeverityNotice = notice,
        report = 480,
        Report = report,

        // ===================================================================
        // observation band (green)

        observation = 500,
        success = 510,
        warning = 520,
        Warning = warning,
        SeverityCaution = warning,
        anomaly = 530,
        alert = 540,
        SeverityFlag = alert,

        // ===================================================================
        // error band (yellow)

        error = 600,
        Error = error,
        ERROR = error,
        Critical = 650,
        CRITICAL = Critical,

        // ===================================================================
        // fatal band (red)

        fatal = 700,
    }
}
