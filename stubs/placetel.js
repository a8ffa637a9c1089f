// Stand-in for the Placetel calls API, which can't be had here: HTTPS on 127.0.0.1:443, to which
// the hosts entry that stubs/run adds points api.placetel.de. POST /v2/calls places a call for
// the Bearer key: it prints the key, the sipuid and the target, and answers with the call.
const fs = require('fs');
const https = require('https');

let calls = 0;
https.createServer({
  key: fs.readFileSync(`${__dirname}/cert/key.pem`),
  cert: fs.readFileSync(`${__dirname}/cert/cert.pem`),
}, (req, res) => {
  const answer = (status, value) => res.writeHead(status, { 'Content-Type': 'application/json' }).end(JSON.stringify(value) + '\n');
  let body = '';
  req.on('data', chunk => body += chunk);
  req.on('end', () => {
    if (req.method !== 'POST' || req.url !== '/v2/calls') return answer(404, { error: 'not found' });
    const key = /^Bearer (\S+)$/.exec(req.headers.authorization || '');
    if (!key) return answer(401, { error: 'a Bearer key is required' });
    let call;
    try {
      call = JSON.parse(body);
    } catch {
      call = {};
    }
    if (!call.sipuid || !call.target) return answer(400, { error: 'sipuid and target are required' });
    console.log(`placetel: call key=${key[1]} sipuid=${call.sipuid} target=${call.target}`);
    answer(200, { id: ++calls, sipuid: call.sipuid, target: call.target });
  });
}).listen(443, '127.0.0.1', () => console.log('placetel: listening on 127.0.0.1:443'));
