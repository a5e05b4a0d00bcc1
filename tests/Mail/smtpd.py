# The SMTP peer of the Smtp tests: aiosmtpd on 127.0.0.1 with STARTTLS on one port, implicit
# TLS on the next and CHUNKING (BDAT) on the third; AUTH LOGIN, PLAIN and CRAM-MD5 for
# user/pass, PIPELINING and DSN offered, and a recipient "nobody@..." refused. Each message is
# stored as N.eml with N.json telling the envelope, the DSN parameters, the login mechanism and
# whether TLS or BDAT was in use.
import hmac, json, os, ssl, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword

folder, port = sys.argv[1], int(sys.argv[2])


class Server(SMTP):
    def _getparams(self, params):
        result = super()._getparams(params)
        for key in ('RET', 'ENVID', 'NOTIFY', 'ORCPT'):
            if result is not None and key in result:
                self.envelope.dsn = getattr(self.envelope, 'dsn', '') + ' %s=%s' % (key, result.pop(key))
        return result

    async def smtp_BDAT(self, arg):
        size, _, last = arg.partition(' ')
        chunk = await self._reader.readexactly(int(size))
        self.envelope.original_content = (self.envelope.original_content or b'') + chunk
        self.envelope.chunks = getattr(self.envelope, 'chunks', 0) + 1
        if last.upper() != 'LAST':
            return await self.push('250 OK')
        self.envelope.content = self.envelope.original_content
        status = await self._call_handler_hook('DATA')
        self._set_post_data_state()
        await self.push(status)


class ServerController(Controller):
    def factory(self):
        return Server(self.handler, **self.SMTP_kwargs)


class Handler:
    def __init__(self, chunking=False):
        self.chunking = chunking

    async def handle_EHLO(self, server, session, envelope, hostname, responses):
        session.host_name = hostname
        responses[-1:-1] = ['250-PIPELINING', '250-DSN'] + (['250-CHUNKING'] if self.chunking else [])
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
                'dsn': getattr(envelope, 'dsn', ''), 'chunks': getattr(envelope, 'chunks', 0),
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
ServerController(Handler(chunking=True), port=port + 2, **options).start()
ServerController(Handler(), port=port + 1, ssl_context=context, **options).start()
ServerController(Handler(), port=port, tls_context=context, **options).start()
while True:
    time.sleep(60)
