<?php
echo 'TelraTor.Handkasse: Ersteinrichtung';
