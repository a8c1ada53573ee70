'use strict';
// STAND-IN, not the real services: a small server on 127.0.0.1 for the outside hosts that the
// bundled runtime calls, so it runs here with LEMON_RUNTIME_UPSTREAM pointing at this server.
// Serves the music API's /api.php?types=url. Start: node stubs/upstream.js [port]; it prints
// "listening on http://127.0.0.1:PORT".
const http = require('http');

const server = http.createServer(async (request, response) => {
  const url = new URL(request.url, 'http://127.0.0.1');
  const origin = `http://127.0.0.1:${server.address().port}`;
  const json = (status, data) => {
    response.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
    response.end(JSON.stringify(data));
  };

  if (url.pathname === '/api.php' && url.searchParams.get('types') === 'url') {
    // The answer is made from the request: a URL on this server for that source, id and rate.
    const { source, id, br } = Object.fromEntries(url.searchParams);
    json(200, {
      url: id ? `${origin}/audio/${source}/${encodeURIComponent(id)}/${br}.mp3` : '',
      br: Number(br) || 0,
      size: 0,
    });
    return;
  }
  json(404, { error: `the stand-in serves no ${request.method} ${url.pathname}` });
});

server.listen(Number(process.argv[2]) || 0, '127.0.0.1', () => {
  console.log(`listening on http://127.0.0.1:${server.address().port}`);
});
