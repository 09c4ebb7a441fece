// Sample ZENLANIA Web server for TelriTro's installer tests: serves /health and the modules
// under web/ (/ZENLANIA/, /ZENLANIAContagem/, ...) on WEB_PORT, over HTTP, or over HTTPS
// (https.createServer) when HTTPS_ENABLED=true with TLS_CERT_FILE and TLS_KEY_FILE.
'use strict';
const fs = require('fs');
const http = require('http');
const https = require('https');
const path = require('path');

const root = path.join(__dirname, 'web');
const types = { '.html': 'text/html; charset=utf-8', '.js': 'text/javascript', '.css': 'text/css', '.json': 'application/json' };

function handle(request, response) {
  const url = decodeURIComponent(request.url.split('?')[0]);
  if (url === '/health') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    response.end(JSON.stringify({ status: 'ok', service: 'ZENLANIAWeb' }));
    return;
  }
  let file = path.join(root, path.normalize(url));
  if (!file.startsWith(root + path.sep)) {
    response.writeHead(403);
    response.end();
    return;
  }
  if (url.endsWith('/')) file = path.join(file, 'index.html');
  fs.readFile(file, (error, body) => {
    if (error) {
      response.writeHead(404, { 'Content-Type': 'text/plain' });
      response.end('not found');
      return;
    }
    response.writeHead(200, { 'Content-Type': types[path.extname(file)] || 'application/octet-stream' });
    response.end(body);
  });
}

const port = Number(process.env.WEB_PORT || 80);
const server = process.env.HTTPS_ENABLED === 'true'
  ? https.createServer({ cert: fs.readFileSync(process.env.TLS_CERT_FILE), key: fs.readFileSync(process.env.TLS_KEY_FILE) }, handle)
  : http.createServer(handle);
server.listen(port, () => console.log('ZENLANIA Web ' + (process.env.HTTPS_ENABLED === 'true' ? 'https' : 'http') + ' na porta ' + port));
