namespace SOLNOTEC.Support
{
    /// <summary>
    /// How <see cref="SOLNOTECSmtp"/> secures its session.
    /// </summary>
    public enum SOLNOTECSmtpSecurity
    {
        /// <summary>Implicit TLS on port 465, else STARTTLS when the server offers it; a login is sent only encrypted.</summary>
        Auto = 0,
        /// <summary>Plain text, STARTTLS is never asked for.</summary>
        None,
        /// <summary>STARTTLS, refused when the server does not offer it.</summary>
        StartTls,
        /// <summary>Implicit TLS from the first byte.</summary>
        Tls
    }
}
