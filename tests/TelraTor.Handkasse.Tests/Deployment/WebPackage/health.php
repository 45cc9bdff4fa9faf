<?php
header('Content-Type: application/json');
echo json_encode(['version' => '0.6.22']);
