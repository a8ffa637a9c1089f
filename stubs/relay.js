// Stand-in for the webhook relay server, which can't be had here: a Socket.IO server over TLS on
// localhost:8443. A client names itself by the id and mytel of its connection query. A PBX's call
// notification, POSTed as JSON to /notify?id=…&mytel=…, is emitted as call_notify to the clients
// with that id and mytel, and the answer tells how many it reached.
const fs = require('fs');
const https = require('https');
const { Server } = require('socket.io');

const server = https.createServer({
  key: fs.readFileSync(`${__dirname}/cert/key.pem`),
  cert: fs.readFileSync(`${__dirname}/cert/cert.pem`),
}, (req, res) => {
  const url = new URL(req.url, 'https://localhost');
  if (req.method !== 'POST' || url.pathname !== '/notify') return res.writeHead(404).end();
  let body = '';
  req.on('data', chunk => body += chunk);
  req.on('end', () => {
    let notification;
    try {
      notification = JSON.parse(body);
    } catch {
      return res.writeHead(400).end('the body is no JSON\n');
    }
    const clients = [...io.sockets.sockets.values()]
      .filter(s => s.data.id === url.searchParams.get('id') && s.data.mytel === url.searchParams.get('mytel'));
    clients.forEach(s => s.emit('call_notify', notification));
    res.writeHead(200, { 'Content-Type': 'application/json' }).end(JSON.stringify({ reached: clients.length }) + '\n');
  });
});

const io = new Server(server);
io.use((socket, next) => {
  const { id, mytel } = socket.handshake.query;
  if (!id || !mytel) return next(new Error('id and mytel are required'));
  socket.data = { id, mytel };
  next();
});
io.on('connection', socket => {
  console.log(`relay: connected id=${socket.data.id} mytel=${socket.data.mytel}`);
  socket.on('disconnect', reason => console.log(`relay: left id=${socket.data.id} mytel=${socket.data.mytel} (${reason})`));
});
server.listen(8443, 'localhost', () => console.log('relay: listening on localhost:8443'));
