// Sample ZENLANIAApi for TelriTro's installer tests: answers GET /health over HTTP, or over
// HTTPS (https.createServer) when HTTPS_ENABLED=true with TLS_CERT_FILE and TLS_KEY_FILE.
// Settings come from ../.env; variables already set by the service wrapper win, as with dotenv.
// Each start is appended to DATA_DIR/starts.log, so an update can be seen to keep the data.
'use strict';
const fs = require('fs');
const http = require('http');
const https = require('https');
const path = require('path');

const base = path.join(__dirname, '..');
const settings = {};
const envFile = path.join(base, '.env');
if (fs.existsSync(envFile)) {
  for (const line of fs.readFileSync(envFile, 'utf8').replace(/^\uFEFF/, '').split(/\r?\n/)) {
    const match = /^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=(.*)$/.exec(line);
    if (match) settings[match[1]] = match[2].trim();
  }
}
const setting = (name, fallback) => process.env[name] !== undefined ? process.env[name] : (settings[name] !== undefined ? settings[name] : fallback);

const contagem = require('@zenlania/contagem-api');
const lojas = require('./modules/local-lojas-module');
const dataDir = path.resolve(base, setting('DATA_DIR', 'data'));
fs.mkdirSync(dataDir, { recursive: true });
fs.appendFileSync(path.join(dataDir, 'starts.log'), new Date().toISOString() + '\n');
const starts = fs.readFileSync(path.join(dataDir, 'starts.log'), 'utf8').split('\n').filter(Boolean).length;

function handle(request, response) {
  if (request.url === '/health') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    response.end(JSON.stringify({ status: 'ok', service: 'ZENLANIAApi', version: require('../package.json').version,
      contagem: contagem.version, lojasRoots: lojas.trustedRootCount, starts }));
    return;
  }
  response.writeHead(404, { 'Content-Type': 'application/json' });
  response.end(JSON.stringify({ error: 'not found' }));
}

const port = Number(setting('PORT', '3000'));
const server = setting('HTTPS_ENABLED', 'false') === 'true'
  ? https.createServer({ cert: fs.readFileSync(setting('TLS_CERT_FILE')), key: fs.readFileSync(setting('TLS_KEY_FILE')) }, handle)
  : http.createServer(handle);
server.listen(port, () => console.log('ZENLANIAApi ' + (server instanceof https.Server ? 'https' : 'http') + ' na porta ' + port));
