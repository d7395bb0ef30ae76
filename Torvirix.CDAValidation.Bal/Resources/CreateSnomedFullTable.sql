INSERT INTO tbl_conceptqry (code, codesystem, codesystemname, codesystemversion, displayName, referenceSet, caseSensitive)
SELECT DISTINCT d.CONCEPTID, '2.16.840.1.113883.6.96', 'SNOMED CT-AU', '#version#', d.TERM, '', CASE WHEN d.CASESIGNIFICANCEID = '900000000000017005' THEN '1' ELSE '0' END
FROM Concepts c INNER JOIN Descriptions d ON d.CONCEPTID = c.ID INNER JOIN Language l ON l.REFERENCEDCOMPONENTID = d.ID
WHERE NOT EXISTS (SELECT q.code FROM tbl_conceptqry q WHERE q.code = d.CONCEPTID AND q.codesystemname = 'SNOMED CT-AU' AND q.codesystemversion = '#version#')
