// Keeps a copy of every page and file the site loads, and serves it when the network is gone
var CACHE_NAME = 'website-cache';

self.addEventListener('install', function (event) {
    event.waitUntil(caches.open(CACHE_NAME).then(function (cache) {
        return cache.add('/');
    }));
});

self.addEventListener('fetch', function (event) {
    if (event.request.method !== 'GET') return;
    event.respondWith(fetch(event.request).then(function (response) {
        var copy = response.clone();
        caches.open(CACHE_NAME).then(function (cache) {
            cache.put(event.request, copy);
        });
        return response;
    }).catch(function () {
        return caches.match(event.request);
    }));
});
