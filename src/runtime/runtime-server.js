'use strict';
// The bundled runtime's server. LocalMusicRuntime starts it on 127.0.0.1 with a fresh port and
// token for every start, and a request that does not carry that token is refused.
const http = require('http');
const path = require('path');
const { loadRegistry } = require('./utils/lxMusicSourceRegistry');
const netease = require('./utils/netease');

const port = Number(process.env.LEMON_RUNTIME_PORT);
const token = process.env.LEMON_RUNTIME_TOKEN || '';

function sendJson(response, status, data) {
  const body = Buffer.from(JSON.stringify(data));
  response.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': body.length });
  response.end(body);
}

async function readJson(request) {
  const chunks = [];
  for await (const chunk of request) chunks.push(chunk);
  const text = Buffer.concat(chunks).toString('utf8');
  return text.trim() ? JSON.parse(text) : {};
}

async function main() {
  // The scripts are loaded before listening, so the first successful probe finds every provider.
  const registry = await loadRegistry(path.join(__dirname, 'music-sources'));

  http.createServer(async (request, response) => {
    // An empty token would match a request without the header, so it never counts.
    if (!token || request.headers['x-lemon-runtime-token'] !== token) {
      response.writeHead(401);
      response.end();
      return;
    }
    const url = new URL(request.url, 'http://127.0.0.1');
    try {
      if (url.pathname === '/health') {
        sendJson(response, 200, { ok: true });
      } else if (url.pathname === '/providers' && request.method === 'GET') {
        sendJson(response, 200, { ok: true, providers: registry.list(url.searchParams.get('source') || 'all') });
      } else if (url.pathname === '/resolve' && request.method === 'POST') {
        sendJson(response, 200, { ok: true, ...(await registry.resolve(await readJson(request))) });
      } else if (url.pathname === '/netease/login/qr/key') {
        sendJson(response, 200, await netease.qrKey());
      } else if (url.pathname === '/netease/login/qr/check') {
        sendJson(response, 200, await netease.qrCheck(url.searchParams.get('key')));
      } else if (url.pathname === '/netease/cloud/upload/local' && request.method === 'POST') {
        sendJson(response, 200, await netease.uploadLocal(request));
      } else if (url.pathname.startsWith('/netease/')) {
        const answer = await netease.forward(url, request.method === 'POST' ? await readJson(request) : {});
        response.writeHead(answer.statusCode, { 'Content-Type': 'application/json; charset=utf-8' });
        response.end(answer.text);
      } else {
        sendJson(response, 404, { ok: false, error: `Unknown runtime route ${url.pathname}` });
      }
    } catch (error) {
      sendJson(response, error.status || 500, { ok: false, error: error.message });
    }
  }).listen(port, '127.0.0.1');
}

main().catch((error) => {
  console.error(error);
  process.exit(1);
});
