// The program's map page: web-mercator tiles (the offline tiles under Tiles/{z}/{x}/{y}.png first, the
// online map as fallback), KML/KMZ layers, saved offline areas, swaths (GeoJSON) and the live position,
// all drawn on one canvas. The program calls the global functions at the end of this file; the page
// calls back the object the program registered as "mapCallback" (when the page runs outside the
// program there is none, and the calls back are skipped).
(function () {
  'use strict';
  var TILE = 256, MIN_ZOOM = 2, MAX_ZOOM = 19, MIN_SAVE_ZOOM = 14, EARTH = 40075016.686;
  var PALETTE = ['#8e44ad', '#2980b9', '#16a085', '#c0392b', '#d68910', '#2c3e50'];
  var canvas = document.getElementById('map'), ctx = canvas.getContext('2d');
  var $ = function (id) { return document.getElementById(id); };
  var S = {
    lat: 0, lon: 0, zoom: 3, touched: false, measurement: false, follow: false,
    tilePath: 'Tiles/{z}/{x}/{y}.png', basicUrl: '', satelliteUrl: '', base: 'basic',
    layers: [], layerCache: {}, pendingFit: null, areas: [], swaths: {}, chunks: [], selected: null,
    position: null, downloading: false, progress: null, saveEnabled: null, message: ''
  };
  var tiles = {}, tileCount = 0, frame = 0;

  // ---- calls back to the program ----
  function callback(method) {
    var target = window.mapCallback, args = Array.prototype.slice.call(arguments, 1);
    if (target && typeof target[method] === 'function') {
      try { target[method].apply(target, args); } catch (e) { note(method + ': ' + e.message); }
    }
  }
  function bindCallback() {
    if (!window.mapCallback && window.CefSharp && window.CefSharp.BindObjectAsync) {
      return window.CefSharp.BindObjectAsync('mapCallback').catch(function () {});
    }
    return Promise.resolve();
  }
  // The program passes JSON either as a script value or as a string holding it.
  function arg(v) {
    if (typeof v !== 'string') return v;
    try { return JSON.parse(v); } catch (e) { return null; }
  }
  function note(text) { S.message = text; redraw(); }

  // ---- web mercator ----
  function clampLat(lat) { return Math.max(-85.05112878, Math.min(85.05112878, lat)); }
  function world(z) { return TILE * Math.pow(2, z); }
  function project(lon, lat, z) {
    var s = world(z), sin = Math.sin(clampLat(lat) * Math.PI / 180);
    return { x: (lon + 180) / 360 * s, y: (0.5 - Math.log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * s };
  }
  function unproject(x, y, z) {
    var s = world(z), n = Math.PI - 2 * Math.PI * y / s;
    return { lon: x / s * 360 - 180, lat: 180 / Math.PI * Math.atan(0.5 * (Math.exp(n) - Math.exp(-n))) };
  }
  function origin() {
    var c = project(S.lon, S.lat, S.zoom);
    return { x: c.x - canvas.width / 2, y: c.y - canvas.height / 2 };
  }
  function toScreen(p, o) { var q = project(p[0], p[1], S.zoom); return { x: q.x - o.x, y: q.y - o.y }; }
  function setCenter(x, y, z) { var ll = unproject(x, y, z); S.lon = ll.lon; S.lat = clampLat(ll.lat); }

  // ---- tiles ----
  function tileUrl(template, z, x, y) {
    return template ? template.replace('{z}', z).replace('{x}', x).replace('{y}', y).replace('{s}', 'abc'.charAt((x + y) % 3)) : '';
  }
  function tile(z, x, y, start) {
    var key = S.base + '/' + z + '/' + x + '/' + y, t = tiles[key];
    if (t || !start) return t && t.ready ? t.img : null;
    if (++tileCount > 800) { tiles = {}; tileCount = 1; }
    var local = tileUrl(S.tilePath, z, x, y), online = tileUrl(S.base === 'basic' ? S.basicUrl : S.satelliteUrl, z, x, y);
    t = tiles[key] = { img: new Image(), ready: false, sources: (S.base === 'basic' ? [local, online] : [online, local]).filter(Boolean) };
    t.img.onload = function () { t.ready = true; redraw(); };
    t.img.onerror = function () { if (t.sources.length) t.img.src = t.sources.shift(); };
    t.img.onerror();
    return null;
  }
  function drawTiles(g, o) {
    var z = S.zoom, n = 1 << z;
    for (var ty = Math.floor(o.y / TILE); ty * TILE < o.y + canvas.height; ty++) {
      if (ty < 0 || ty >= n) continue;
      for (var tx = Math.floor(o.x / TILE); tx * TILE < o.x + canvas.width; tx++) {
        var x = ((tx % n) + n) % n, dx = tx * TILE - o.x, dy = ty * TILE - o.y, img = tile(z, x, ty, true);
        if (img) { g.drawImage(img, dx, dy, TILE, TILE); continue; }
        // Until the tile is there, a loaded tile of a lower level stands in for it, enlarged.
        for (var d = 1; d <= 4 && d <= z; d++) {
          var up = tile(z - d, x >> d, ty >> d, false), size = TILE >> d;
          if (up) { g.drawImage(up, (x % (1 << d)) * size, (ty % (1 << d)) * size, size, size, dx, dy, TILE, TILE); break; }
        }
      }
    }
  }

  // ---- geometry drawing (GeoJSON geometries; KML is read into the same form) ----
  function trace(g, line, o, close) {
    line.forEach(function (p, i) { var s = toScreen(p, o); if (i) g.lineTo(s.x, s.y); else g.moveTo(s.x, s.y); });
    if (close) g.closePath();
  }
  function drawGeometry(g, geom, style, o, label) {
    if (!geom) return;
    var c = geom.coordinates || [];
    switch (geom.type) {
      case 'Point':
        if (c.length < 2) return;
        var s = toScreen(c, o);
        g.beginPath(); g.arc(s.x, s.y, 5, 0, 2 * Math.PI); g.fillStyle = style.stroke; g.fill();
        g.lineWidth = 1.5; g.strokeStyle = '#fff'; g.stroke();
        if (label) { g.fillStyle = '#222'; g.font = '12px sans-serif'; g.fillText(label, s.x + 8, s.y + 4); }
        return;
      case 'LineString':
        g.beginPath(); trace(g, c, o, false); g.lineWidth = style.width || 2; g.strokeStyle = style.stroke; g.stroke();
        return;
      case 'Polygon':
        g.beginPath(); c.forEach(function (ring) { trace(g, ring, o, true); });
        g.fillStyle = style.fill; g.fill('evenodd'); g.lineWidth = style.width || 1.5; g.strokeStyle = style.stroke; g.stroke();
        return;
      case 'MultiPoint': case 'MultiLineString': case 'MultiPolygon':
        c.forEach(function (part) { drawGeometry(g, { type: geom.type.substring(5), coordinates: part }, style, o, label); });
        return;
      case 'GeometryCollection':
        (geom.geometries || []).forEach(function (part) { drawGeometry(g, part, style, o, label); });
        return;
    }
  }
  function eachPoint(geom, fn) {
    if (!geom) return;
    if (geom.type === 'GeometryCollection') { (geom.geometries || []).forEach(function (p) { eachPoint(p, fn); }); return; }
    (function walk(c) { if (typeof c[0] === 'number') fn(c); else c.forEach(walk); })(geom.coordinates || []);
  }
  function bounds(geoms) {
    var b = null;
    geoms.forEach(function (geom) {
      eachPoint(geom, function (p) {
        if (!b) b = { w: p[0], e: p[0], s: p[1], n: p[1] };
        b.w = Math.min(b.w, p[0]); b.e = Math.max(b.e, p[0]); b.s = Math.min(b.s, p[1]); b.n = Math.max(b.n, p[1]);
      });
    });
    return b;
  }
  function areaGeometry(a) {
    return { type: 'Polygon', coordinates: [[[a.WestLon, a.NorthLat], [a.EastLon, a.NorthLat], [a.EastLon, a.SouthLat], [a.WestLon, a.SouthLat]]] };
  }
  function positionCoordinates() {
    var c = S.position && S.position.geometry && S.position.geometry.coordinates;
    // A unit that never had a fix is reported at 0,0: there is nothing to show.
    return c && c.length >= 2 && (c[0] !== 0 || c[1] !== 0) ? c : null;
  }

  // ---- the picture ----
  function draw(g, withTiles) {
    var o = origin(), W = canvas.width, H = canvas.height;
    g.fillStyle = '#dfe3e6'; g.fillRect(0, 0, W, H);
    if (withTiles) drawTiles(g, o);
    S.areas.forEach(function (a) {
      if (a.Active === false) return;
      g.setLineDash([6, 4]);
      drawGeometry(g, areaGeometry(a), { fill: 'rgba(47,111,159,0.08)', stroke: '#2f6f9f' }, o);
      g.setLineDash([]);
      var s = toScreen([a.WestLon, a.NorthLat], o);
      g.fillStyle = '#2f6f9f'; g.font = 'bold 12px sans-serif'; g.fillText(a.Name || '', s.x + 4, s.y + 14);
    });
    S.layers.forEach(function (l, i) {
      var c = S.layerCache[l.path], color = PALETTE[i % PALETTE.length];
      if (!l.active || !c || !c.features) return;
      c.features.forEach(function (f) { drawGeometry(g, f.geometry, { fill: color + '33', stroke: color }, o, f.name); });
    });
    Object.keys(S.swaths).forEach(function (id) {
      var sel = id === S.selected;
      drawGeometry(g, S.swaths[id].geometry, sel ? { fill: 'rgba(39,174,96,0.45)', stroke: '#1e8449', width: 2.5 }
        : { fill: 'rgba(230,126,34,0.35)', stroke: '#d35400' }, o);
    });
    S.chunks.forEach(function (f) {
      var ok = !f.properties || f.properties.valid !== false;
      drawGeometry(g, f.geometry, { fill: ok ? 'rgba(39,174,96,0.5)' : 'rgba(192,57,43,0.5)', stroke: ok ? '#1e8449' : '#c0392b', width: 1 }, o);
    });
    drawPosition(g, o);
    drawScale(g, W, H);
  }
  function drawPosition(g, o) {
    var c = positionCoordinates();
    if (!c) return;
    var p = S.position.properties || {}, s = toScreen(c, o), course = parseFloat(p.course);
    var width = parseFloat(p.MiraWidth), mpp = EARTH * Math.cos(c[1] * Math.PI / 180) / world(S.zoom);
    g.save(); g.translate(s.x, s.y);
    if (isFinite(course)) g.rotate(course);
    if (width > 0) {                       // the antenna's width, across the direction of travel
      var half = Math.max(width / mpp / 2, 6);
      g.fillStyle = 'rgba(44,62,80,0.8)'; g.fillRect(-half, -3, 2 * half, 6);
    }
    if (isFinite(course)) {
      g.beginPath(); g.moveTo(0, -18); g.lineTo(7, -6); g.lineTo(-7, -6); g.closePath(); g.fillStyle = '#c0392b'; g.fill();
    }
    g.beginPath(); g.arc(0, 0, 7, 0, 2 * Math.PI); g.fillStyle = '#c0392b'; g.fill();
    g.lineWidth = 2; g.strokeStyle = '#fff'; g.stroke();
    g.restore();
  }
  function drawScale(g, W, H) {
    var mpp = EARTH * Math.cos(S.lat * Math.PI / 180) / world(S.zoom), m = mpp * 100, k = Math.pow(10, Math.floor(Math.log10(m)));
    var len = [5, 2, 1].map(function (f) { return f * k; }).filter(function (v) { return v <= m; })[0] || k, px = len / mpp;
    g.fillStyle = 'rgba(255,255,255,0.8)'; g.fillRect(W - px - 24, H - 26, px + 16, 20);
    g.strokeStyle = '#222'; g.lineWidth = 2; g.beginPath();
    g.moveTo(W - px - 16, H - 12); g.lineTo(W - px - 16, H - 8); g.lineTo(W - 16, H - 8); g.lineTo(W - 16, H - 12); g.stroke();
    g.fillStyle = '#222'; g.font = '11px sans-serif';
    g.fillText(len >= 1000 ? len / 1000 + ' km' : len + ' m', W - px - 12, H - 13);
  }
  function redraw() {
    if (frame) return;
    frame = requestAnimationFrame(function () {
      frame = 0;
      draw(ctx, true);
      $('info').textContent = 'Zoom ' + S.zoom + ' | ' + S.lat.toFixed(5) + ', ' + S.lon.toFixed(5) + (S.message ? ' | ' + S.message : '');
    });
  }
  function resize() { canvas.width = canvas.clientWidth; canvas.height = canvas.clientHeight; redraw(); }

  // ---- view changes ----
  function zoomChanged(previous) {
    if (S.zoom !== previous) callback('zoomLevel', S.zoom);
    updateSave();
    redraw();
  }
  function zoomAt(step, sx, sy) {
    var before = S.zoom, o = origin(), ll = unproject(o.x + sx, o.y + sy, S.zoom);
    S.zoom = Math.max(MIN_ZOOM, Math.min(MAX_ZOOM, S.zoom + step));
    var p = project(ll.lon, ll.lat, S.zoom);
    setCenter(p.x - sx + canvas.width / 2, p.y - sy + canvas.height / 2, S.zoom);
    S.touched = true;
    zoomChanged(before);
  }
  function fitBounds(b) {
    if (!b) return;
    var before = S.zoom, z = S.zoom;
    if (b.e > b.w || b.n > b.s) {
      for (z = MAX_ZOOM; z > MIN_ZOOM; z--) {
        var a = project(b.w, b.n, z), c = project(b.e, b.s, z);
        if (c.x - a.x <= canvas.width * 0.9 && c.y - a.y <= canvas.height * 0.9) break;
      }
    }
    S.zoom = z;
    var nw = project(b.w, b.n, z), se = project(b.e, b.s, z);
    setCenter((nw.x + se.x) / 2, (nw.y + se.y) / 2, z);
    S.touched = true;
    zoomChanged(before);
  }
  function centerOn(c) { var p = project(c[0], c[1], S.zoom); setCenter(p.x, p.y, S.zoom); redraw(); }
  // Until the user moves the map, it shows the unit, or else all there is to see.
  function autoFit() {
    if (S.touched) return;
    var c = positionCoordinates();
    if (c) { centerOn(c); return; }
    var geoms = S.areas.filter(function (a) { return a.Active !== false; }).map(areaGeometry);
    Object.keys(S.swaths).forEach(function (id) { geoms.push(S.swaths[id].geometry); });
    S.layers.forEach(function (l) {
      var cache = S.layerCache[l.path];
      if (l.active && cache && cache.features) cache.features.forEach(function (f) { geoms.push(f.geometry); });
    });
    var b = bounds(geoms);
    if (b) { fitBounds(b); S.touched = false; }
  }
  function updateSave() {
    var enabled = !S.downloading && S.zoom >= MIN_SAVE_ZOOM, button = $('saveArea');
    button.disabled = !enabled;
    button.title = S.zoom < MIN_SAVE_ZOOM ? 'Zoom in to level ' + MIN_SAVE_ZOOM + ' or more to save the area' : 'Keep the map of the area in view for use without network';
    if (enabled !== S.saveEnabled) { S.saveEnabled = enabled; callback('saveMapEnabled', enabled); }
    var progress = $('progress');
    progress.style.display = S.downloading ? 'block' : 'none';
    progress.textContent = 'Saving offline area' + (S.progress != null ? ': ' + S.progress + ' %' : '...');
  }

  // ---- KML and KMZ layers ----
  function layerUrl(path) {
    var p = String(path || '');
    if (/^[a-z][a-z0-9+.-]*:\/\//i.test(p)) return p;
    if (/^[A-Za-z]:[\\/]/.test(p)) return 'file:///' + p.replace(/\\/g, '/');
    if (/^\\\\/.test(p)) return 'file:' + p.replace(/\\/g, '/');
    // A path relative to the project folder.
    return (window.mapLayerBase || 'customfileprotocol://project/') + p.replace(/\\/g, '/').split('/').map(encodeURIComponent).join('/');
  }
  function readFile(url) {
    return new Promise(function (resolve, reject) {
      var xhr = new XMLHttpRequest();
      xhr.open('GET', url);
      xhr.responseType = 'arraybuffer';
      xhr.onload = function () {
        if ((xhr.status === 200 || xhr.status === 0) && xhr.response && xhr.response.byteLength) resolve(xhr.response);
        else reject(new Error('not found'));
      };
      xhr.onerror = function () { reject(new Error('not readable')); };
      xhr.send();
    });
  }
  function text(bytes) { return new TextDecoder('utf-8').decode(bytes); }
  // A KMZ is a zip archive; its first KML file (doc.kml by preference) is the layer.
  function kmlFromKmz(buf) {
    var v = new DataView(buf), n = buf.byteLength, end = -1, entries = [];
    for (var i = n - 22; i >= Math.max(0, n - 65557); i--) { if (v.getUint32(i, true) === 0x06054b50) { end = i; break; } }
    if (end < 0) return Promise.reject(new Error('not a KMZ (zip) file'));
    for (var k = 0, p = v.getUint32(end + 16, true); k < v.getUint16(end + 10, true) && v.getUint32(p, true) === 0x02014b50; k++) {
      var nameLength = v.getUint16(p + 28, true);
      entries.push({ name: text(new Uint8Array(buf, p + 46, nameLength)), method: v.getUint16(p + 10, true),
        size: v.getUint32(p + 20, true), offset: v.getUint32(p + 42, true) });
      p += 46 + nameLength + v.getUint16(p + 30, true) + v.getUint16(p + 32, true);
    }
    var isDoc = function (e) { return /(^|\/)doc\.kml$/i.test(e.name) ? 1 : 0; };
    var e = entries.filter(function (x) { return /\.kml$/i.test(x.name); }).sort(function (a, b) { return isDoc(b) - isDoc(a); })[0];
    if (!e) return Promise.reject(new Error('no KML file inside'));
    var data = new Uint8Array(buf, e.offset + 30 + v.getUint16(e.offset + 26, true) + v.getUint16(e.offset + 28, true), e.size);
    if (e.method === 0) return Promise.resolve(text(data));
    if (e.method !== 8) return Promise.reject(new Error('packed in an unknown way'));
    if (typeof DecompressionStream === 'undefined') return Promise.reject(new Error('this browser cannot unpack KMZ files'));
    return new Response(new Blob([data]).stream().pipeThrough(new DecompressionStream('deflate-raw'))).arrayBuffer()
      .then(function (b) { return text(new Uint8Array(b)); });
  }
  function parseKml(source) {
    var doc = new DOMParser().parseFromString(source, 'application/xml'), features = [];
    if (doc.getElementsByTagName('parsererror').length) throw new Error('not valid KML');
    var all = function (el, tag) { return Array.prototype.slice.call(el.getElementsByTagNameNS('*', tag)); };
    var coordinates = function (el) {
      var c = all(el, 'coordinates')[0];
      return !c ? [] : c.textContent.trim().split(/\s+/).map(function (t) { return t.split(',').map(Number); })
        .filter(function (q) { return q.length >= 2 && isFinite(q[0]) && isFinite(q[1]); });
    };
    all(doc, 'Placemark').forEach(function (pm) {
      var nameEl = all(pm, 'name')[0], name = nameEl ? nameEl.textContent.trim() : '';
      all(pm, 'Point').forEach(function (el) { var c = coordinates(el); if (c.length) features.push({ name: name, geometry: { type: 'Point', coordinates: c[0] } }); });
      all(pm, 'LineString').forEach(function (el) { features.push({ name: name, geometry: { type: 'LineString', coordinates: coordinates(el) } }); });
      all(pm, 'Polygon').forEach(function (el) { features.push({ name: name, geometry: { type: 'Polygon', coordinates: all(el, 'LinearRing').map(coordinates) } }); });
    });
    return features;
  }
  function loadLayer(layer) {
    if (S.layerCache[layer.path]) return;
    var cache = S.layerCache[layer.path] = { features: null };
    readFile(layerUrl(layer.path)).then(function (buf) {
      var zip = new Uint8Array(buf, 0, 2);
      return layer.type === 'kmz' || (zip[0] === 0x50 && zip[1] === 0x4b) ? kmlFromKmz(buf) : text(new Uint8Array(buf));
    }).then(function (source) {
      cache.features = parseKml(source);
      cache.bounds = bounds(cache.features.map(function (f) { return f.geometry; }));
      if (S.pendingFit === layer.path) { S.pendingFit = null; fitBounds(cache.bounds); }
      autoFit();
      redraw();
    }).catch(function (e) {
      delete S.layerCache[layer.path];
      note('Layer ' + layer.name + ': ' + e.message);
    });
  }
  function swathId(f) {
    var p = f.properties || {};
    return String(p.swathNumber != null ? p.swathNumber : f.id);
  }

  // ---- mouse and buttons ----
  var drag = null;
  canvas.addEventListener('pointerdown', function (e) {
    drag = { x: e.clientX, y: e.clientY, moved: false };
    canvas.setPointerCapture(e.pointerId);
  });
  canvas.addEventListener('pointermove', function (e) {
    if (!drag) return;
    var dx = e.clientX - drag.x, dy = e.clientY - drag.y;
    if (!drag.moved && Math.abs(dx) + Math.abs(dy) < 4) return;
    if (!drag.moved) { drag.moved = true; canvas.classList.add('dragging'); }
    var c = project(S.lon, S.lat, S.zoom);
    setCenter(c.x - dx, c.y - dy, S.zoom);
    drag.x = e.clientX; drag.y = e.clientY;
    S.touched = true;
    redraw();
  });
  canvas.addEventListener('pointerup', function (e) {
    if (drag && !drag.moved) pick(e.offsetX, e.offsetY);
    drag = null; canvas.classList.remove('dragging');
  });
  canvas.addEventListener('wheel', function (e) { e.preventDefault(); zoomAt(e.deltaY < 0 ? 1 : -1, e.offsetX, e.offsetY); }, { passive: false });
  canvas.addEventListener('dblclick', function (e) { zoomAt(1, e.offsetX, e.offsetY); });
  // A click on a swath asks the program to select it; the program answers with setSelectedSwath.
  function pick(x, y) {
    var o = origin(), hit = null;
    Object.keys(S.swaths).forEach(function (id) {
      var geom = S.swaths[id].geometry;
      if (!geom || geom.type !== 'Polygon' || !geom.coordinates.length) return;
      ctx.beginPath(); trace(ctx, geom.coordinates[0], o, true);
      if (ctx.isPointInPath(x, y)) hit = id;
    });
    if (hit !== null && isFinite(parseInt(hit, 10))) callback('selectedSwath', parseInt(hit, 10));
  }
  function setBase(base) {
    S.base = base;
    $('basic').classList.toggle('on', base === 'basic'); $('satellite').classList.toggle('on', base === 'satellite');
    redraw();
  }
  $('basic').onclick = function () { setBase('basic'); };
  $('satellite').onclick = function () { setBase('satellite'); };
  $('zoomIn').onclick = function () { zoomAt(1, canvas.width / 2, canvas.height / 2); };
  $('zoomOut').onclick = function () { zoomAt(-1, canvas.width / 2, canvas.height / 2); };
  $('uploadLayer').onclick = function () { callback('uploadLayer'); };
  $('saveArea').onclick = function () { callback('saveOfflineMapArea'); };
  window.addEventListener('resize', resize);
  window.addEventListener('load', function () {
    resize();
    updateSave();
    bindCallback().then(function () { callback('componentReady'); });
  });

  // ---- the functions the program calls ----
  window.init = function (zoom, basicUrl, satelliteUrl, tilePath, isMeasurementMap) {
    var z = parseFloat(zoom);
    if (isFinite(z)) S.zoom = Math.max(MIN_ZOOM, Math.min(MAX_ZOOM, Math.round(z)));
    S.basicUrl = basicUrl || ''; S.satelliteUrl = satelliteUrl || '';
    S.tilePath = String(tilePath || S.tilePath).replace(/\\/g, '/');
    S.measurement = isMeasurementMap === true || isMeasurementMap === 'true';
    document.body.className = S.measurement ? 'measurement' : 'plan';
    tiles = {}; tileCount = 0;
    S.saveEnabled = null;
    updateSave();
    redraw();
    callback('init');
  };
  window.setupKmz = function (layers) {
    S.layers = (arg(layers) || []).map(function (l) {
      return { name: l.Name, type: String(l.Type || '').toLowerCase(), path: l.Path, active: l.Active !== false };
    });
    S.layers.forEach(loadLayer);
    autoFit();
    redraw();
  };
  window.updateOfflineMapAreas = function (areas) { S.areas = arg(areas) || []; autoFit(); redraw(); };
  window.setDownloadingOffLineMapArea = function (state) {
    S.downloading = !!(arg(state) || {}).download;
    if (!S.downloading) S.progress = null;
    updateSave();
  };
  window.updateOfflineMapAreaProgress = function (percent) {
    var p = parseFloat(percent);
    S.progress = isFinite(p) ? Math.round(p) : null;
    updateSave();
  };
  // The area in view and the zoom level (MapExtent JSON), for keeping its tiles offline. The program
  // evaluates the bare name "getMapCoordinates" as script and reads the value as a string, so the name
  // is a property whose value is that JSON.
  Object.defineProperty(window, 'getMapCoordinates', { get: function () {
    var o = origin(), nw = unproject(o.x, o.y, S.zoom), se = unproject(o.x + canvas.width, o.y + canvas.height, S.zoom);
    return JSON.stringify({ NorthLat: nw.lat, WestLon: Math.max(-180, nw.lon), SouthLat: se.lat, EastLon: Math.min(180, se.lon), Zoom: S.zoom });
  } });
  window.fitMapToMapLayer = function (layer) {
    var l = arg(layer) || {}, cache = S.layerCache[l.Path];
    if (cache && cache.bounds) fitBounds(cache.bounds);
    else S.pendingFit = l.Path;
  };
  window.fitMapToOfflineArea = function (area) {
    var a = arg(area) || {};
    fitBounds(bounds([areaGeometry(a)]));
  };
  window.clearFromSwaths = function () { S.swaths = {}; S.chunks = []; redraw(); };
  window.addGeoJson = function (feature) {
    var f = arg(feature);
    if (!f) return;
    S.swaths[swathId(f)] = f;
    autoFit();
    redraw();
  };
  window.setSelectedSwath = function (id, reload) {
    S.selected = id == null ? null : String(id);
    var f = S.selected !== null ? S.swaths[S.selected] : null;
    if (f && (reload === true || reload === 'true')) fitBounds(bounds([f.geometry]));
    redraw();
  };
  window.removeSwath = function (id) {
    id = String(id);
    delete S.swaths[id];
    S.chunks = S.chunks.filter(function (f) { return swathId(f) !== id; });
    if (S.selected === id) S.selected = null;
    redraw();
  };
  window.setPosition = function (feature) {
    S.position = arg(feature);
    var c = positionCoordinates();
    if (c && S.follow) centerOn(c); else autoFit();
    redraw();
  };
  window.setFollowMode = function (mode) {
    S.follow = mode != null && mode !== false && String(mode) !== '0';
    var c = positionCoordinates();
    if (S.follow && c) centerOn(c);
  };
  window.addSwathChunk = function (feature) {
    var f = arg(feature);
    if (!f) return;
    S.chunks.push(f);
    redraw();
  };
  // A picture of the map for the project (base64 PNG). Tiles from another address make the canvas
  // unreadable; the picture is then drawn without them.
  window.getPng = function () {
    var data;
    draw(ctx, true);
    try {
      data = canvas.toDataURL('image/png');
    } catch (e) {
      var copy = document.createElement('canvas');
      copy.width = canvas.width; copy.height = canvas.height;
      draw(copy.getContext('2d'), false);
      data = copy.toDataURL('image/png');
    }
    data = data.substring(data.indexOf(',') + 1);
    callback('mapSnap', data);
    return data;
  };
})();
