# The SMTP peer of the Smtp tests: aiosmtpd on 127.0.0.1 with STARTTLS on one port and implicit
# TLS on the next, AUTH LOGIN, PLAIN and CRAM-MD5 for user/pass, PIPELINING offered, and a
# recipient "nobody@..." refused. Each message is stored as N.eml with N.json telling the
# envelope, the login mechanism and whether TLS was in use.
import hmac, json, os, ssl, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

folder, port = sys.argv[1], int(sys.argv[2])


class Handler:
    async def handle_EHLO(self, server, session, envelope, hostname, responses):
        session.host_name = hostname
        responses.insert(-1, '250-PIPELINING')
        return responses

    async def handle_RCPT(self, server, session, envelope, address, rcpt_options):
        if address.startswith('nobody@'):
            return '550 No such user'
        envelope.rcpt_tos.append(address)
        return '250 OK'

    async def handle_DATA(self, server, session, envelope):
        n = len([f for f in os.listdir(folder) if f.endswith('.eml')])
        with open(os.path.join(folder, '%d.eml' % n), 'wb') as f:
            f.write(envelope.original_content)
        info = {'from': envelope.mail_from, 'to': envelope.rcpt_tos, 'mechanism': getattr(session, 'mechanism', None),
                'tls': server.transport.get_extra_info('sslcontext') is not None}
        with open(os.path.join(folder, '%d.json' % n), 'w') as f:
            json.dump(info, f)
        return '250 OK'

    async def auth_CRAM__MD5(self, server, args):
        challenge = b'<1896.697170952@127.0.0.1>'
        response = await server.challenge_auth(challenge)
        user, _, digest = response.partition(b' ')
        ok = user == b'user' and digest.decode() == hmac.new(b'pass', challenge, 'md5').hexdigest()
        server.session.mechanism = 'CRAM-MD5'
        return AuthResult(success=ok, handled=False)


def authenticator(server, session, envelope, mechanism, data):
    session.mechanism = mechanism
    return AuthResult(success=isinstance(data, LoginPassword) and data.login == b'user' and data.password == b'pass', handled=False)


context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem'))
options = dict(hostname='127.0.0.1', authenticator=authenticator, auth_require_tls=False)
Controller(Handler(), port=port + 1, ssl_context=context, **options).start()
Controller(Handler(), port=port, tls_context=context, **options).start()
while True:
    time.sleep(60)
