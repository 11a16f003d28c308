# FTP server for the upload tests, on 127.0.0.1 only:
#   ftpserver.py PORT ROOT USER PASSWORD [CERTFILE]
# With CERTFILE (certificate and key in one PEM file) it takes explicit FTP over TLS.
# A wrong password is refused once, and the server then closes the connection.
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, root, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmw")
handler = FTPHandler
if len(sys.argv) > 5:
    handler = TLS_FTPHandler
    handler.certfile = sys.argv[5]
handler.authorizer = authorizer
handler.max_login_attempts = 1
FTPServer(("127.0.0.1", port), handler).serve_forever()
