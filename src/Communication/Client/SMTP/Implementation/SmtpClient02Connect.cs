/*
 * Drives the connection phase of the SMTP client as a chain of events. Starting from a connect
 * request, it resolves the host unless a literal IP address was given, then opens the TCP socket,
 * and optionally upgrades the stream to TLS. Each asynchronous Begin/End step only queues an event
 * from its callback, so the result is handled by a Process* handler through the state machine.
 * State changes queue follow-up events: ResolvingHost starts resolution, Connected announces
 * readiness, and Closing disconnects. Reaching Final, Failed or TerminatingAbnormally completes
 * any pending connect request with an error and closes the streams.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Common;

namespace Communication.Client.SMTP.Implementation;

public abstract class SmtpClient02Connect : SmtpClient01State
{
    private readonly TcpClient _client;
    /// <summary>
    /// Holds connect requests accepted in Initial until CompleteConnectWaiter finishes them.
    /// </summary>
    private readonly WaitableEventQueue<ConnectEvent> _connectwaiters;

    /// <summary>
    /// Target address for the next socket connect, set either from a parsed literal IP or from the
    /// DNS entry being tried.
    /// </summary>
    private IPEndPoint _ep;          
    private NetworkStream _networkstream;
    private SslStream _securestream;
    /// <summary>
    /// Either the raw network stream or, after a successful TLS handshake, the SslStream over it;
    /// later I/O reads and writes through this stream.
    /// </summary>
    private Stream _activestream;
    private IPHostEntry _dnsentry;
    /// <summary>
    /// Index of the next DNS address to try; it only moves forward, so each address is tried at
    /// most once.
    /// </summary>
    private int _nextaddress;
    
    protected Stream ActiveStream => _activestream;
        
    public override bool IsSecure => _activestream == _securestream;

    public X509Certificate RemoteCertificate => _securestream?.RemoteCertificate;

    //########################################################################

    protected SmtpClient02Connect()
    {
        _client = new TcpClient();
        _connectwaiters = new WaitableEventQueue<ConnectEvent>();

        AddHandler<ConnectEvent>( ProcessConnect );
        // Resolve
        AddHandler<ResolveBeginEvent>( ProcessResolveBegin );
        AddHandler<ResolveCompleteEvent>( ProcessResolveComplete );
        AddHandler<SelectNextAddressEvent>( ProcessSelectNextAddress );
        // Connect
        AddHandler<ConnectBeginEvent>( ProcessConnectBegin );
        AddHandler<ConnectCompleteEvent>( ProcessConnectComplete );
        // Security
        AddHandler<SwitchToSecureEvent>( ProcessSwitchToSecure );
        AddHandler<SecurityCompleteEvent>( ProcessSecurityComplete );
        // Terminate
        AddHandler<DisconnectEvent>( ProcessDisconnect );
    }

    protected void CompleteConnectWaiter(Exception ex = null)
    {
        _connectwaiters.Complete( ex );
    }

    protected override void OnStateChanged( StateBase sold , StateBase snew )
    {
        // Base runs first, so close waiters are released before the connect waiter is failed and
        // the streams are closed.
        base.OnStateChanged( sold, snew );

        if ( snew is ResolvingHost )
        {
            QueueEvent( new ResolveBeginEvent() );
        }

        if ( snew is Connected )
        {
            QueueEvent( new ConnectionReadyEvent() );
        }

        if ( snew is Closing )
        {
            QueueEvent( new DisconnectEvent() );
        }

        // Failed also closes the streams here, even though the machine has not reached Final yet.
        if ( snew is Final || snew is Failed || snew is TerminatingAbnormally )
        {
            CompleteConnectWaiter( new SmtpConnectException(
                $"E3099-07: SMTP connection to {$"{HostName}:{Port}".Quote( QuoteFormat.SingleQuoteEscapeDuplicate )} aborted.", Errors ) );

            Cleanup();
        }
    }

    //########################################################################

    private void ProcessConnect( ConnectEvent e )
    {                  
        Exception ex = null;
        // Set only when the event was handed to _connectwaiters, so the event is completed here
        // only when it was rejected.
        bool inq = false;

        try
        {      
            if (State is Initial)
            {
                // The request is queued before the state change, because entering ResolvingHost
                // starts resolution and any later failure completes the waiter through
                // OnStateChanged.
                _connectwaiters.Enqueue( e );
                SetState(new ResolvingHost());
                inq = true;
            }
            else
            {
                throw new InvalidOperationException("E2365-04: SMTP client was already connected." );
            }
        }
        catch (Exception x)
        {
            // A connect made in any state other than Initial is rejected, and the wrapped
            // exception completes that event here.
            ex = new SmtpClientException( $"E2157-45: SMTP client connection to {$"{HostName}:{Port}".Quote( QuoteFormat.SingleQuoteEscapeDuplicate )} failed.", x );
        }     

        if ( !inq )
            e.Complete( ex );
    }

    //########################################################################
    // Resolve

    private class ResolveCompleteEvent : AsyncResultEvent
    {
        public ResolveCompleteEvent( IAsyncResult ar ) : base( ar )
        {
        }
    }

    private class SelectNextAddressEvent : SmtpClientEvent
    {
        public SelectNextAddressEvent()
        {
        }
    }

    private void ProcessResolveBegin( ResolveBeginEvent e )
    {
        // Outside ResolvingHost the event is ignored without logging.
        if (State is ResolvingHost)
        {
            if (!TryParseIPAddress() )
            {
                ResolveBegin();
            }
            else
            {
                // A literal IP skips DNS, and _dnsentry stays null, so a failed connect then has
                // no further addresses to try.
                SetState( new ConnectingSocket() );
                QueueEvent( new ConnectBeginEvent() );
            }
        }
    }              

    private void ProcessResolveComplete( ResolveCompleteEvent e )
    {
        if (State is ResolvingHost)
        {
            // On failure ResolveEnd has already queued an error, so the state is left unchanged
            // here.
            if (ResolveEnd( e.AR ))
            {
                SetState( new ConnectingSocket() );     
                QueueEvent( new SelectNextAddressEvent() );
            }
        }
        else
        {
            ReportUnhandledEvent( e );
        }
    }
    
    private void ProcessSelectNextAddress( SelectNextAddressEvent e )
    {
        bool used = false;

        // Non-IPv4 entries are skipped. For example, with the list [IPv6, IPv4, IPv4], the first
        // call skips index 0, uses index 1 and leaves _nextaddress at 2.
        while ( !used && _nextaddress < _dnsentry.AddressList.Length)
        {
            IPAddress ip = _dnsentry.AddressList[_nextaddress++];

            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                Status( $"M2213-05: SMTP client connect {$"{ip}:{Port}".Quote( QuoteFormat.SingleQuoteEscapeDuplicate )} [{this}] ..." );
                _ep = new IPEndPoint( ip, Port );
                QueueEvent( new ConnectBeginEvent() );
                used = true;
            }
        }

        // Reached when the rest of the list holds no IPv4 address, including an empty list or an
        // exhausted one.
        if (!used)
        {
            QueueEvent( new ErrorEvent( new SmtpClientException(
                "E2251-35: SMTP client unable to connect to any of the DNS addresses." ) ) );
        }
    }

    //########################################################################
    // Connect

    private class ConnectBeginEvent : SmtpClientEvent
    {
        public ConnectBeginEvent()
        {
        }
    }

    private class ConnectCompleteEvent : AsyncResultEvent
    {
        public ConnectCompleteEvent( IAsyncResult ar ) : base( ar )
        {
        }
    }

    private void ProcessConnectBegin( ConnectBeginEvent e )
    {
        if (State is ConnectingSocket)
        {
            ConnectBegin();
        }
        else
        {
            ReportUnhandledEvent( e );
        }
    }

    private void ProcessConnectComplete( ConnectCompleteEvent e )
    {
        if (State is ConnectingSocket)
        {
            // ConnectEnd has already queued an error for the failure; another address is selected
            // only when the host was resolved through DNS.
            if (!ConnectEnd( e.AR ))
            {
                if (_dnsentry != null)
                    QueueEvent( new SelectNextAddressEvent() );
            }
            else
            {
                // Entering Connected queues ConnectionReadyEvent through OnStateChanged.
                SetState( new Connected() );
            }
        }
        else
        {
            ReportUnhandledEvent( e );
        }
    }
    
    //########################################################################
    // Disconnect

    private class DisconnectEvent : SmtpClientEvent
    {
        public DisconnectEvent()
        {
        }
    }

    private void ProcessDisconnect( DisconnectEvent e )
    {
        // Goes to Final from any state, which releases close waiters, fails any pending connect
        // request and closes the streams.
        SetState( new Final() );
    }       

    //########################################################################
    // Security

    private class SecurityCompleteEvent : AsyncResultEvent
    {
        public SecurityCompleteEvent( IAsyncResult ar ) : base( ar )
        {
        }
    }

    private void ProcessSecurityComplete( SecurityCompleteEvent e )
    {
        // On failure SecurityEnd has already queued an error, and the active stream stays the
        // plain network stream.
        if (SecurityEnd( e.AR ))
        {
            _activestream = _securestream;
            QueueEvent( new SecurityEnabledEvent() );
        }
    }

    private void ProcessSwitchToSecure(SwitchToSecureEvent e )
    {
        // Only one TLS upgrade is started per client; once an SslStream exists, further requests
        // are reported as unhandled.
        if (_securestream == null)
        {
            SecurityBegin();
        }
        else
        {
            ReportUnhandledEvent( e );
        }
    }

    //########################################################################

    protected override void ProcessConnectionClosed(ConnectionClosedEvent e)
    {
        // In Final a closed connection is expected and is ignored; in any state other than Failed
        // or Final it is turned into an error so that ProcessError escalates it.
        if ( State is Failed )
        {
            ReportUnhandledEvent( e );
        }
        else if ( State is Final )
        {
            return;
        }
        else
        {
            QueueEvent( new ErrorEvent( new Exception( "E2209-05: connection was closed." ) ) );
        }
    }

    //########################################################################

    #region CODE

    private void ResolveBegin()
    {
        try
        {
            // "localhost" is let through even when it fails host-name validation.
            if ( !NameValidation.ValidateHostName( HostName ) && HostName != "localhost"  )
                throw new ArgumentException( $"E2214-01: SMTP client hostname {HostName.Quote( QuoteFormat.SingleQuoteEscapeDuplicate )} was not accepted." );

            Status( $"M2214-03: SMTP client resolve host {HostName.Quote( QuoteFormat.SingleQuoteEscapeDuplicate )} [{this}] ..." );
            // The callback queues the result as an event instead of handling it on the callback's
            // thread.
            Dns.BeginGetHostEntry( HostName, ResolveComplete, null );
        }
        catch (Exception x)
        {
            // Failures are queued as ErrorEvents instead of being thrown, because this runs inside
            // a handler during event processing.
            QueueEvent( new ErrorEvent( x ) );
        }
    }

    private void ResolveComplete(IAsyncResult ar)
    {
        QueueEvent( new ResolveCompleteEvent( ar ) );
    }

    private bool ResolveEnd(IAsyncResult ar)
    {
        try
        {
            _dnsentry = Dns.EndGetHostEntry(ar);
            return true;
        }
        catch (Exception x)
        {
            QueueEvent( new ErrorEvent(x));
            return false;
        }
    }

    private void ConnectBegin()
    {
        try
        {
            _client.BeginConnect( _ep.Address, _ep.Port, ConnectComplete, null );
        }
        catch (Exception x)
        {
            QueueEvent( new ErrorEvent(x));
        }
    }

    private void ConnectComplete(IAsyncResult ar)
    {
        QueueEvent( new ConnectCompleteEvent( ar ) );
    }

    private bool ConnectEnd( IAsyncResult ar )
    {
        try
        {
            _client.EndConnect( ar );
            // The active stream is set only after EndConnect succeeds, so it stays unset when the
            // connection fails.
            _networkstream = _client.GetStream();
            _activestream = _networkstream;
            return true;
        }
        catch ( Exception x )
        {
            QueueEvent(new ErrorEvent(x));
            return false;
        }
    }

    //########################################################################

    private void SecurityBegin()
    {        
        // With leaveInnerStreamOpen set to false, closing the SslStream also closes the network
        // stream under it.
        _securestream = new SslStream(_networkstream, false, ValidateServerCertificate);

        try
        {
            // A host that fails name validation is still allowed when it parses as an IP address,
            // since it is used as the TLS target host.
            if ( !NameValidation.ValidateHostName( HostName ) )
            {
                if (!IPAddress.TryParse(HostName, out var ip))
                {
                    throw new ArgumentException( $"E2412-16: SMTP client specified hostname {HostName.Quote( QuoteFormat.SingleQuoteEscapeDuplicate )} is invalid." );
                }
            }

            _securestream.BeginAuthenticateAsClient(
                HostName,
                SecurityComplete,
                null
            );
        }
        catch (Exception x)
        {
            QueueEvent(new ErrorEvent(x));
        }
    }

    private void SecurityComplete(IAsyncResult ar)
    {            
        QueueEvent( new SecurityCompleteEvent( ar ) );
    }

    private bool SecurityEnd(IAsyncResult ar)
    {
        try
        {
            _securestream.EndAuthenticateAsClient(ar);
            // The certificate check runs inside the same try block, so a rejection becomes an
            // ErrorEvent and the stream is not switched to TLS.
            CheckServerCertificate(_securestream.RemoteCertificate);
            return true;
        }
        catch (Exception x)
        {
            QueueEvent( new ErrorEvent( x ) );
            return false;
        }
    }

    private bool ValidateServerCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors errors)
    {
        if ( errors != SslPolicyErrors.None )
        {
            Log
                .CreateDebug()
                .WithHeader( $"R2204-23: SMTP client reject certificate [{certificate?.GetCertHash().ToHex()}] errors [{errors}]:" )
                .WithData( certificate?.Subject )
                .Submit();
        }

        // Only a certificate with no policy errors is accepted; a rejected one is logged with its
        // hash and subject.
        return errors == SslPolicyErrors.None;
    }

    protected void Disconnect()
    {
        QueueEvent( new DisconnectEvent() );
    }
    
    //########################################################################

    private bool TryParseIPAddress()
    {
        // On success _ep is ready for ConnectBegin without any DNS lookup.
        if (IPAddress.TryParse(HostName, out IPAddress ip))
        {
            _ep = new IPEndPoint(ip, Port);
            return true;
        }
        
        return false;
    }
    
    //########################################################################

    private void Cleanup()
    {  
        // The null-conditional calls cover streams that were never created, for example when a
        // failure happens before connect or before TLS.
        _securestream?.Close();
        _networkstream?.Close();
    }
    
    #endregion
    //########################################################################
}
