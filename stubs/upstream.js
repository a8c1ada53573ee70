'use strict';
// STAND-IN, not the real services: a small server on 127.0.0.1 for the outside hosts that the
// bundled runtime calls, so it runs here with LEMON_RUNTIME_UPSTREAM pointing at this server.
// Serves the music API's /api.php?types=url and the NetEase hosts: eapi calls (QR sign-in, cloud
// upload steps, the cloud list), the upload host lookup and the upload itself, all kept in memory.
// POST /stub/qr/confirm?key=K stands in for the phone that scans and confirms a QR code.
// Start: node stubs/upstream.js [port]; it prints "listening on http://127.0.0.1:PORT".
const crypto = require('crypto');
const http = require('http');

const EAPI_KEY = 'e82ckenh8dichen8';
const EAPI_SEPARATOR = '-36cd479b6b5-';
const UPLOAD_BUCKET = 'jd-musicrep-privatecloud-audio-public';
const QR_LIFETIME_MS = 5 * 60 * 1000;
const md5 = (data) => crypto.createHash('md5').update(data).digest('hex');
const newId = () => crypto.randomBytes(12).toString('hex');

const qrKeys = new Map(); // unikey -> {created, confirmed}
const users = new Map(); // MUSIC_U issued here -> {songs}
const nosTokens = new Map(); // x-nos-token -> objectKey
const resources = new Map(); // resourceId -> objectKey
const storedFiles = new Map(); // md5 -> size, for the bytes uploaded here
let nextId = 1000;

async function readBody(request) {
  const chunks = [];
  for await (const chunk of request) chunks.push(chunk);
  return Buffer.concat(chunks);
}

function decryptEapi(params) {
  const decipher = crypto.createDecipheriv('aes-128-ecb', EAPI_KEY, null);
  const text = Buffer.concat([decipher.update(Buffer.from(params, 'hex')), decipher.final()]).toString('utf8');
  const [url, json, digest] = text.split(EAPI_SEPARATOR);
  if (digest !== md5(`nobody${url}use${json}md5forencrypt`)) throw new Error('eapi digest mismatch');
  return { url, data: JSON.parse(json) };
}

// One NetEase /api/<path> call, answered from what it carries: [answer, extra headers].
function netease(url, data, user) {
  if (url === '/api/login/qrcode/unikey') {
    const unikey = newId();
    qrKeys.set(unikey, { created: Date.now(), confirmed: false });
    return [{ code: 200, unikey }];
  }
  if (url === '/api/login/qrcode/client/login') {
    const key = qrKeys.get(data.key);
    if (!key || Date.now() - key.created > QR_LIFETIME_MS) return [{ code: 800, message: '二维码不存在或已过期' }];
    if (!key.confirmed) return [{ code: 801, message: '等待扫码' }];
    qrKeys.delete(data.key);
    const token = newId();
    users.set(token, { songs: [] });
    return [{ code: 803, message: '授权登陆成功' }, { 'Set-Cookie': `MUSIC_U=${token}; Path=/; HttpOnly` }];
  }
  if (!user) return [{ code: 301, message: '需要登录' }];
  if (url === '/api/cloud/upload/check') {
    return [{ code: 200, needUpload: storedFiles.get(data.md5) !== Number(data.length), songId: '0' }];
  }
  if (url === '/api/nos/token/alloc') {
    const objectKey = `obj/${newId()}.${data.ext}`;
    const token = newId();
    const resourceId = nextId++;
    nosTokens.set(token, objectKey);
    resources.set(resourceId, objectKey);
    return [{ code: 200, result: { objectKey, token, resourceId } }];
  }
  if (url === '/api/upload/cloud/info/v2') {
    if (!resources.has(data.resourceId) || !storedFiles.has(data.md5)) return [{ code: 404, message: '文件未上传' }];
    const song = { songId: nextId++, songName: data.song, artist: data.artist, album: data.album, fileName: data.filename, fileSize: storedFiles.get(data.md5), md5: data.md5, published: false };
    user.songs.push(song);
    return [{ code: 200, songId: song.songId }];
  }
  if (url === '/api/cloud/pub/v2') {
    const song = user.songs.find((item) => item.songId === Number(data.songid));
    if (!song) return [{ code: 404, message: '歌曲不存在' }];
    song.published = true;
    return [{ code: 200 }];
  }
  if (url === '/api/v1/cloud/get') {
    const songs = user.songs.filter((song) => song.published);
    const offset = Number(data.offset) || 0;
    const page = songs.slice(offset, offset + (Number(data.limit) || 30));
    return [{
      code: 200,
      count: songs.length,
      hasMore: offset + page.length < songs.length,
      data: page.map((song) => ({
        songId: song.songId,
        songName: song.songName,
        fileName: song.fileName,
        fileSize: song.fileSize,
        simpleSong: { id: song.songId, name: song.songName, ar: [{ name: song.artist }], al: { name: song.album } },
      })),
    }];
  }
  return [{ code: 404, message: `the stand-in serves no ${url}` }];
}

async function handle(request, response) {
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
  if (url.pathname.startsWith('/eapi/') && request.method === 'POST') {
    const { url: apiUrl, data } = decryptEapi(new URLSearchParams((await readBody(request)).toString()).get('params'));
    if (apiUrl !== `/api/${url.pathname.slice('/eapi/'.length)}`) return json(400, { code: 400, message: 'eapi path mismatch' });
    const cookie = (request.headers.cookie || '').match(/MUSIC_U=([^;]+)/);
    const [answer, headers] = netease(apiUrl, data, cookie && users.get(cookie[1]));
    response.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8', ...headers });
    response.end(JSON.stringify(answer));
    return;
  }
  if (url.pathname === '/lbs') return json(200, { lbs: origin, upload: [origin] });
  if (url.pathname.startsWith(`/${UPLOAD_BUCKET}/`) && request.method === 'POST') {
    const objectKey = decodeURIComponent(url.pathname.slice(UPLOAD_BUCKET.length + 2));
    if (nosTokens.get(request.headers['x-nos-token']) !== objectKey) return json(403, { errCode: 403, errMsg: 'token does not fit this object' });
    const bytes = await readBody(request);
    const bytesMd5 = md5(bytes);
    if (bytesMd5 !== request.headers['content-md5']) return json(400, { errCode: 400, errMsg: 'Content-MD5 does not match the bytes' });
    storedFiles.set(bytesMd5, bytes.length);
    return json(200, { requestID: newId(), offset: bytes.length, context: objectKey });
  }
  if (url.pathname === '/stub/qr/confirm' && request.method === 'POST') {
    const key = qrKeys.get(url.searchParams.get('key'));
    if (!key) return json(404, { ok: false });
    key.confirmed = true;
    return json(200, { ok: true });
  }
  json(404, { error: `the stand-in serves no ${request.method} ${url.pathname}` });
}

const server = http.createServer((request, response) => {
  handle(request, response).catch((error) => {
    response.writeHead(400, { 'Content-Type': 'application/json; charset=utf-8' });
    response.end(JSON.stringify({ error: error.message }));
  });
});

server.listen(Number(process.argv[2]) || 0, '127.0.0.1', () => {
  console.log(`listening on http://127.0.0.1:${server.address().port}`);
});
