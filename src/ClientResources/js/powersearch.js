/*
 * The PowerSearch page's script: builds the search screen in #ept-powersearch-root and talks to
 * EPT_GRAPH_BASE_URL + "EditorPowertoolsGraph/PowerSearchResults". It shows the search box, the
 * four tabs with their counts, the type, language and section facets, the result rows with load
 * more, and the browsing, no results, unavailable and error states. Every label comes from
 * EPT_STRINGS.powersearch.
 */
(function () {
    'use strict';

    var root = document.getElementById('ept-powersearch-root');
    if (!root) {
        return;
    }

    var S = (window.EPT_STRINGS && window.EPT_STRINGS.powersearch) || {};
    var URL_BASE = (window.EPT_GRAPH_BASE_URL || '/') + 'EditorPowertoolsGraph/PowerSearchResults';
    var TABS = [['Pages', 'tab_pages'], ['Blocks', 'tab_blocks'], ['Media', 'tab_media'], ['Other', 'tab_other']];
    var GROUPS = [['types', 'facet_type'], ['languages', 'facet_language'], ['sections', 'facet_section']];
    var FACET_PREVIEW = 5;

    var state = { q: '', tab: 'Pages', types: [], languages: [], sections: [], hits: [], response: null, expanded: {} };

    function text(key) {
        return S[key] || key;
    }

    function el(tag, className, content) {
        var node = document.createElement(tag);
        if (className) {
            node.className = className;
        }
        if (content !== undefined && content !== null) {
            node.textContent = content;
        }
        return node;
    }

    // --- layout ---------------------------------------------------------------

    var form = el('form', 'ept-ps-form');
    var input = el('input', 'ept-ps-input');
    input.type = 'search';
    input.placeholder = text('placeholder');
    var button = el('button', 'ept-ps-button', text('search'));
    button.type = 'submit';
    form.appendChild(input);
    form.appendChild(button);

    var tabs = el('div', 'ept-ps-tabs');
    var body = el('div', 'ept-ps-body');
    var facets = el('aside', 'ept-ps-facets');
    var results = el('section', 'ept-ps-results');
    body.appendChild(facets);
    body.appendChild(results);

    root.appendChild(form);
    root.appendChild(tabs);
    root.appendChild(body);

    form.addEventListener('submit', function (event) {
        event.preventDefault();
        state.q = input.value.trim();
        search(0);
    });

    // --- requests -------------------------------------------------------------

    function search(skip) {
        var params = new URLSearchParams();
        params.append('q', state.q);
        params.append('tab', state.tab);
        params.append('skip', String(skip));
        state.types.forEach(function (v) { params.append('types', v); });
        state.languages.forEach(function (v) { params.append('languages', v); });
        state.sections.forEach(function (v) { params.append('sections', v); });

        root.classList.add('ept-ps-loading');
        fetch(URL_BASE + '?' + params.toString(), { credentials: 'same-origin', headers: { Accept: 'application/json' } })
            .then(function (response) {
                if (!response.ok) {
                    throw new Error('HTTP ' + response.status);
                }
                return response.json();
            })
            .then(function (data) {
                state.hits = skip > 0 ? state.hits.concat(data.hits) : data.hits;
                state.response = data;
                render();
            })
            .catch(function () {
                state.hits = [];
                state.response = { state: 'error', hits: [], tabs: [], facets: null, total: 0, nextSkip: null };
                render();
            })
            .then(function () {
                root.classList.remove('ept-ps-loading');
            });
    }

    // --- rendering ------------------------------------------------------------

    function render() {
        renderTabs();
        renderFacets();
        renderResults();
    }

    function renderTabs() {
        tabs.textContent = '';
        var counts = {};
        ((state.response && state.response.tabs) || []).forEach(function (t) { counts[t.tab] = t.total; });
        TABS.forEach(function (tab) {
            var item = el('button', 'ept-ps-tab' + (state.tab === tab[0] ? ' ept-ps-tab--active' : ''), text(tab[1]));
            item.type = 'button';
            if (typeof counts[tab[0]] === 'number' && counts[tab[0]] >= 0) {
                item.appendChild(el('span', 'ept-ps-count', String(counts[tab[0]])));
            }
            item.addEventListener('click', function () {
                if (state.tab !== tab[0]) {
                    state.tab = tab[0];
                    state.types = [];
                    search(0);
                }
            });
            tabs.appendChild(item);
        });
    }

    function renderFacets() {
        facets.textContent = '';
        var data = state.response && state.response.state === 'ok' ? state.response.facets : null;
        if (!data) {
            return;
        }

        if (state.types.length + state.languages.length + state.sections.length > 0) {
            var clear = el('button', 'ept-ps-clear', text('clear_filters'));
            clear.type = 'button';
            clear.addEventListener('click', function () {
                state.types = [];
                state.languages = [];
                state.sections = [];
                search(0);
            });
            facets.appendChild(clear);
        }

        GROUPS.forEach(function (group) {
            var values = data[group[0]] || [];
            if (values.length === 0) {
                return;
            }

            var box = el('div', 'ept-ps-facet');
            box.appendChild(el('h3', 'ept-ps-facet-title', text(group[1])));
            var list = el('ul', 'ept-ps-facet-list');
            var expanded = !!state.expanded[group[0]];
            values.forEach(function (value, index) {
                if (!expanded && index >= FACET_PREVIEW && !value.selected) {
                    return;
                }
                var item = el('li', 'ept-ps-facet-value' + (value.selected ? ' ept-ps-facet-value--selected' : ''));
                var pick = el('button', null, value.label);
                pick.type = 'button';
                pick.appendChild(el('span', 'ept-ps-count', String(value.count)));
                pick.addEventListener('click', function () {
                    toggle(state[group[0]], value.value);
                    search(0);
                });
                item.appendChild(pick);
                list.appendChild(item);
            });
            box.appendChild(list);

            if (values.length > FACET_PREVIEW) {
                var more = el('button', 'ept-ps-more', text(expanded ? 'show_less' : 'show_more'));
                more.type = 'button';
                more.addEventListener('click', function () {
                    state.expanded[group[0]] = !expanded;
                    renderFacets();
                });
                box.appendChild(more);
            }
            facets.appendChild(box);
        });
    }

    function toggle(list, value) {
        var index = list.indexOf(value);
        if (index >= 0) {
            list.splice(index, 1);
        } else {
            list.push(value);
        }
    }

    function renderResults() {
        results.textContent = '';
        var data = state.response;
        if (!data) {
            return;
        }

        if (data.state === 'unavailable') {
            var note = el('p', 'ept-ps-message ept-ps-message--unavailable', text('unavailable') + ' ');
            var overview = document.querySelector('.ept-nav a');
            var link = el('a', null, text('unavailable_link'));
            link.href = overview ? overview.getAttribute('href') : '#';
            note.appendChild(link);
            results.appendChild(note);
            return;
        }

        if (data.state === 'error') {
            results.appendChild(el('p', 'ept-ps-message ept-ps-message--error', text('error')));
            return;
        }

        if (!state.q) {
            results.appendChild(el('p', 'ept-ps-message', text('browsing')));
        }

        if (state.hits.length === 0) {
            results.appendChild(el('p', 'ept-ps-message', text('no_results')));
            return;
        }

        results.appendChild(el('p', 'ept-ps-total', text('results_count').replace('{0}', String(data.total))));
        var list = el('ul', 'ept-ps-list');
        state.hits.forEach(function (hit) {
            list.appendChild(row(hit));
        });
        results.appendChild(list);

        if (data.nextSkip !== null && data.nextSkip !== undefined) {
            var more = el('button', 'ept-ps-load-more', text('load_more'));
            more.type = 'button';
            more.addEventListener('click', function () {
                search(data.nextSkip);
            });
            results.appendChild(more);
        }

        results.appendChild(el('p', 'ept-ps-note', text('index_lag')));
    }

    function row(hit) {
        var item = el('li', 'ept-ps-hit');
        var title = el('div', 'ept-ps-hit-title');
        var link = el('a', null, hit.name);
        link.href = hit.editUrl;
        title.appendChild(link);
        if (hit.isDraft) {
            title.appendChild(el('span', 'ept-ps-badge', text('draft')));
        }
        item.appendChild(title);

        var meta = el('div', 'ept-ps-hit-meta');
        [hit.typeName, hit.language, hit.status].forEach(function (part) {
            if (part) {
                meta.appendChild(el('span', null, part));
            }
        });
        if (hit.changed) {
            var changed = new Date(hit.changed).toLocaleString();
            meta.appendChild(el('span', null, hit.changedBy ? changed + ' ' + text('by') + ' ' + hit.changedBy : changed));
        }
        item.appendChild(meta);

        if (hit.breadcrumb) {
            item.appendChild(el('div', 'ept-ps-breadcrumb', hit.breadcrumb));
        }
        return item;
    }

    search(0);
})();
